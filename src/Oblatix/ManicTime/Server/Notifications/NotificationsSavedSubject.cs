using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Invoicing;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Hands each NotificationsSaved that the notification store publishes to every subscriber.
/// </summary>
public class NotificationsSavedSubject : IObserver<NotificationsSaved>, IObservable<NotificationsSaved>
{
    private readonly List<IObserver<NotificationsSaved>> _observers = new();

    public IDisposable Subscribe(IObserver<NotificationsSaved> observer)
    {
        lock (_observers)
        {
            _observers.Add(observer);
        }

        // Disposing removes one registration, so an observer subscribed twice needs two disposals.
        return new AsyncLock.Releaser(() =>
        {
            lock (_observers)
            {
                _observers.Remove(observer);
            }
        });
    }

    public void OnNext(NotificationsSaved value)
    {
        IObserver<NotificationsSaved>[] observers;
        lock (_observers)
        {
            // The list is copied under the lock, so an observer may subscribe or unsubscribe from
            // inside OnNext without changing the list being walked.
            observers = _observers.ToArray();
        }

        foreach (var observer in observers)
        {
            observer.OnNext(value);
        }
    }

    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }
}
