/*
 * Hands out cached document databases that all share the one ServerDatabase given at construction;
 * each Create call builds a new instance for the given configuration.
 */
using Oblatix.ManicTime.Shared.Data.Sqlite;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentDatabaseWithCachingFactory
{
    private readonly ServerDatabase _serverDatabase;

    public DocumentDatabaseWithCachingFactory(ServerDatabase serverDatabase)
    {
        _serverDatabase = serverDatabase;
    }

    public DocumentDatabaseWithCaching<TDto, TId, TDoc> Create<TDto, TId, TDoc>(
        DocumentDatabaseWithCachingConfiguration<TDto, TId, TDoc> configuration)
        where TId : notnull
        => new(_serverDatabase, configuration);
}
