/*
 * Bundles what a cached document database needs for one document type: the stored configuration,
 * conversions between the stored type and the caller's type, id conversions to and from text, and
 * per-item timestamp and cache-refresh rules. The static Create only forwards its arguments to the
 * record's constructor.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentDatabaseWithCachingConfiguration
{
    /// <summary>
    /// A generic method, so the three type arguments are inferred from the delegates instead of
    /// being spelled out by each caller.
    /// </summary>
    public static DocumentDatabaseWithCachingConfiguration<TDto, TId, TDoc> Create<TDto, TId, TDoc>(
        DocumentConfiguration<TDoc> configuration,
        Func<TDoc, TDto> constructDto,
        Func<TDto, TDoc> oneToOneConversion,
        Func<string, TId> convertId,
        Func<TId, string> convertIdToString,
        Func<TDto, TId> dtoToId,
        Func<TDto, RandomSequence?> dtoToTimestamp,
        Func<TDto, DateTime> dtoToMinimumCacheRefreshTime,
        TimeSpan defaultDocumentCacheTimeout)
        where TId : notnull
        => new(configuration, constructDto, oneToOneConversion, convertId, convertIdToString, dtoToId, dtoToTimestamp,
            dtoToMinimumCacheRefreshTime, defaultDocumentCacheTimeout);
}

/// <summary>
/// A document type with the conversions to and from what callers see (TDto), and how long a read
/// stays cached.
/// </summary>
public record DocumentDatabaseWithCachingConfiguration<TDto, TId, TDoc>(
    DocumentConfiguration<TDoc> Configuration,
    Func<TDoc, TDto> ConstructDto,
    Func<TDto, TDoc> OneToOneConversion,
    Func<string, TId> ConvertId,
    Func<TId, string> ConvertIdToString,
    Func<TDto, TId> DtoToId,
    Func<TDto, RandomSequence?> DtoToTimestamp,
    Func<TDto, DateTime> DtoToMinimumCacheRefreshTime,
    TimeSpan DefaultDocumentCacheTimeout)
    where TId : notnull;
