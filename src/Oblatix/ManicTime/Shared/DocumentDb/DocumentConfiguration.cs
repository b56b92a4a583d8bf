using System.Linq.Expressions;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentConfiguration
{
    public static DocumentConfiguration<T> Create<T>() => new();
}

/// <summary>
/// How one document type is stored: its id, owner, key and timestamp, which properties stay out of
/// the body, and how the stored metadata is put back on a document after a read or write.
/// </summary>
public class DocumentConfiguration<T>
{
    internal string DocumentType { get; private set; } = typeof(T).Name;
    internal Func<T, object> GetId { get; private set; } = _ => throw new InvalidOperationException("No id configured.");
    internal Func<T, string?> GetOwner { get; private set; } = _ => null;
    internal Func<T, string?> GetKey { get; private set; } = _ => null;
    internal Func<T, string?>? GetTimestamp { get; private set; }
    internal Func<string?, string>? NextTimestamp { get; private set; }
    internal Func<T, DateTime>? GetUpdatedUtcTime { get; private set; }
    internal bool AutoGenerateUpdatedUtcTime { get; private set; }
    internal HashSet<string> NotSerialized { get; } = new();
    internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (a, _) => a;

    public DocumentConfiguration<T> SetDocumentType(string documentType)
    {
        DocumentType = documentType;
        return this;
    }

    /// <summary>
    /// The database generates no ids, whatever autoGenerate says: a store that wants new ids gives
    /// them itself (see DocumentStore).
    /// </summary>
    public DocumentConfiguration<T> SetId(Func<T, object> getId, bool autoGenerate)
    {
        GetId = getId;
        return this;
    }

    public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> getOwner)
    {
        GetOwner = getOwner;
        return this;
    }

    public DocumentConfiguration<T> SetComputedKey(Func<T, string?> getKey)
    {
        GetKey = getKey;
        return this;
    }

    /// <summary>
    /// An update must carry the stored timestamp; every write stores next(timestamp).
    /// </summary>
    public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> getTimestamp, Func<string?, string> next)
    {
        GetTimestamp = getTimestamp;
        NextTimestamp = next;
        return this;
    }

    public DocumentConfiguration<T> SetUpdatedUtcTime(Func<T, DateTime> getUpdatedUtcTime, bool autoGenerate)
    {
        GetUpdatedUtcTime = getUpdatedUtcTime;
        AutoGenerateUpdatedUtcTime = autoGenerate;
        return this;
    }

    public DocumentConfiguration<T> DoNotSerialize<TProperty>(Expression<Func<T, TProperty>> property)
    {
        NotSerialized.Add(((MemberExpression)property.Body).Member.Name);
        return this;
    }

    public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
    {
        UpdateDocumentMetadata = updateDocumentMetadata;
        return this;
    }
}
