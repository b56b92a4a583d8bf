namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// What the database keeps beside a document's body.
/// </summary>
public record DocumentMetadata(string Id, string? Owner, string? Key, string? Timestamp, DateTime UpdatedUtcTime);
