/*
 * Immutable notification for one user: every property is get-only and set once by the constructor,
 * so any change means building a new instance.
 */
using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A notification shown to one user. A null Timestamp means it is not stored yet.
/// </summary>
public class Notification
{
    public int Id { get; }
    public int UserId { get; }
    public string Key { get; }
    public string Type { get; }
    public string ContentTranslationKey { get; }
    public string Url { get; }
    public bool IsNew { get; }
    public ReadOnlyDictionary<string, string> TranslationValues { get; }
    public DateTime CreatedUtcTime { get; }
    public DateTime UpdatedUtcTime { get; }
    /// <summary>
    /// Version stamp; RandomSequence.Next gives the stamp after it, or a first stamp when it is
    /// null.
    /// </summary>
    public RandomSequence? Timestamp { get; }

    /// <summary>
    /// No argument is checked; null strings or a null dictionary are stored as given.
    /// </summary>
    public Notification(int id, int userId, string key, string type, string contentTranslationKey, string url, bool isNew,
        ReadOnlyDictionary<string, string> translationValues, DateTime createdUtcTime, DateTime updatedUtcTime, RandomSequence? timestamp)
    {
        Id = id;
        UserId = userId;
        Key = key;
        Type = type;
        ContentTranslationKey = contentTranslationKey;
        Url = url;
        IsNew = isNew;
        TranslationValues = translationValues;
        CreatedUtcTime = createdUtcTime;
        UpdatedUtcTime = updatedUtcTime;
        Timestamp = timestamp;
    }
}
