/*
 * Flat, mutable copy of a Notification that serves as the stored document, with conversions in
 * both directions. Timestamp is held here as a formatted string and is parsed back into a
 * RandomSequence whenever a Notification is rebuilt.
 */
using System;
using System.Collections.ObjectModel;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationDto
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Key { get; set; }
        
    public string Type { get; set; }

    public string ContentTranslationKey { get; set; }

    public string Url { get; set; }

    public bool IsNew { get; set; }

    public ReadOnlyDictionary<string, string> TranslationValues { get; set; }
    
    public DateTime CreatedUtcTime { get; set; }
    
    public DateTime UpdatedUtcTime { get; set; }

    /// <summary>
    /// Null for a notification that was never stored, which SaveAsync treats as a create.
    /// </summary>
    public string Timestamp { get; set; }

    public Notification CreateNotification()
    {
        return new Notification(
            id: Id,
            userId: UserId,
            key: Key,
            type: Type,
            contentTranslationKey: ContentTranslationKey,
            url: Url,
            isNew: IsNew,
            translationValues: TranslationValues,
            createdUtcTime: CreatedUtcTime,
            updatedUtcTime: UpdatedUtcTime,
            timestamp: RandomSequence.Parse(Timestamp));
    }

    public static NotificationDto Create(Notification notification)
    {
        // A null input gives a null DTO rather than an exception.
        if (notification is null)
            return null;
        
        return new NotificationDto
        {
            Id = notification.Id, 
            UserId = notification.UserId,
            Key = notification.Key,
            Type = notification.Type,
            ContentTranslationKey = notification.ContentTranslationKey,
            Url = notification.Url,
            IsNew = notification.IsNew,
            TranslationValues = notification.TranslationValues,
            CreatedUtcTime = notification.CreatedUtcTime,
            UpdatedUtcTime = notification.UpdatedUtcTime,
            Timestamp = notification.Timestamp?.Format()
        };
    }
}
