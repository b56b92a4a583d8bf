using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService
{
    private readonly NotificationDatabase _notificationDatabase;

    public NotificationService(NotificationDatabase notificationDatabase)
    {
        _notificationDatabase = notificationDatabase;
    }

    /// <summary>
    /// Deletes the user's notifications; the caller's tenant must see them.
    /// </summary>
    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        using (Profiler.Task("NotificationService.DeleteAllForUser"))
        {
            var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // All notifications are loaded and filtered in memory, and only the ids of this user's
            // notifications are passed on.
            await _notificationDatabase.DeleteAsync(notifications.Where(a => a.UserId == userId).Select(a => a.Id).ToArray(), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
