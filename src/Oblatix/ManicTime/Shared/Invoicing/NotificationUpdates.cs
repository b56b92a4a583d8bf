/*
 * Carries before and after snapshots of saved notifications, either for one notification or as an
 * array.
 */
using System;

namespace Oblatix.ManicTime.Shared.Invoicing
{
    public class NotificationSaved
    {
        /// <summary>
        /// Uses the before snapshot's Id when present, else the after snapshot's; the constructor
        /// guarantees at least one of them is non-null.
        /// </summary>
        public int Id => NotificationBeforeSave?.Id ?? NotificationAfterSave.Id;

        public Notification NotificationBeforeSave { get; }
        public Notification NotificationAfterSave { get; }

        public NotificationSaved(Notification notificationBeforeSave, Notification notificationAfterSave)
        {
            // Either side may be null on its own; only both null is rejected, and it is reported
            // against notificationAfterSave.
            if (notificationBeforeSave == null && notificationAfterSave == null)
            {
                throw new ArgumentNullException(nameof(notificationAfterSave));
            }

            NotificationBeforeSave = notificationBeforeSave;
            NotificationAfterSave = notificationAfterSave;
        }
    }

    public class NotificationsSaved
    {
        public NotificationSaved[] Notifications { get; }

        public NotificationsSaved(NotificationSaved[] notificationsSaved)
        {
            // The array is stored as passed, and null is not rejected here.
            Notifications = notificationsSaved;
        }
    }
}
