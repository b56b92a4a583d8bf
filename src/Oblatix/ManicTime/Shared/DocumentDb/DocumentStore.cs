/*
 * Adapts the cached document database to stores whose records are their own stored form, keyed by
 * an int id. Configure must run first, because it builds _documentDatabase, which every other
 * method uses; SharedModule's build callback calls it on every registered IDocumentDatabase. Save
 * chooses between create and update by reading the record back first, and Delete sends all given
 * records in one batch.
 */
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// A store of whole records on the document database: read all, save one, delete some. A record
/// saved with id 0 gets the next free id when the store generates ids.
/// </summary>
public abstract class DocumentStore<T> : IDocumentDatabase
    where T : class
{
    private readonly DocumentDatabaseWithCachingFactory _factory;
    private readonly string _documentType;
    private readonly Func<T, int> _getId;
    /// <summary>
    /// Null when the store does not generate ids; records then keep the id they carry, and
    /// SaveAsync never assigns one.
    /// </summary>
    private readonly Func<T, int, T>? _withId;
    private DocumentDatabaseWithCaching<T, int, T> _documentDatabase;

    protected DocumentStore(DocumentDatabaseWithCachingFactory factory, string documentType, Func<T, int> getId, Func<T, int, T>? withId)
    {
        _factory = factory;
        _documentType = documentType;
        _getId = getId;
        _withId = withId;
    }

    void IDocumentDatabase.Configure()
    {
        // Ids come from the record itself rather than being generated by the database; after a
        // write, when _withId is set, the record gets the metadata's id back as an int.
        var configuration = DocumentConfiguration
            .Create<T>()
            .SetDocumentType(_documentType)
            .SetId(a => _getId(a), autoGenerate: false)
            .SetUpdateDocumentMetadata((document, metadata) => _withId == null ? document : _withId(document, Convert.ToInt32(metadata.Id)));

        // Identity conversions, since the record is both the stored and the returned type; every
        // record reports no timestamp and a DateTime.MinValue refresh time, with a five-minute
        // default cache timeout.
        _documentDatabase = _factory.Create(
            DocumentDatabaseWithCachingConfiguration.Create(
                configuration: configuration,
                constructDto: a => a,
                oneToOneConversion: a => a,
                convertId: Convert.ToInt32,
                convertIdToString: Convert.ToString,
                dtoToId: _getId,
                dtoToTimestamp: _ => null,
                dtoToMinimumCacheRefreshTime: _ => DateTime.MinValue,
                defaultDocumentCacheTimeout: TimeSpan.FromMinutes(5)));
    }

    public async Task<T[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{_documentType}.GetAll"))
        {
            return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<T> SaveAsync(T document, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{_documentType}.Save"))
        {
            if (_withId != null && _getId(document) == 0)
            {
                var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // The new id is one above the highest stored id, or 1 for an empty store because
                // DefaultIfEmpty yields 0; stored ids 3 and 8 give 9.
                document = _withId(document, all.Select(_getId).DefaultIfEmpty().Max() + 1);
            }

            // An existing id becomes an Update, otherwise a Create, so saving a generated id
            // always creates.
            var exists = await _documentDatabase.GetSingleAsync(_getId(document), cancellationToken).ConfigureAwait(false) != null;
            var saved = await _documentDatabase.ExecuteBatchAsync(
                    new[] { exists ? DocumentDatabaseBatchCommand.Update(document) : DocumentDatabaseBatchCommand.Create(document) },
                    cancellationToken)
                .ConfigureAwait(false);
            return saved.Single();
        }
    }

    public async Task DeleteAsync(IEnumerable<T> documents, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task($"{_documentType}.Delete"))
        {
            await _documentDatabase.ExecuteBatchAsync(documents.Select(DocumentDatabaseBatchCommand.Delete).ToArray(), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
