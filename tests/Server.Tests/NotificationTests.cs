/*
 * Tests NotificationDatabase through the shared fixture: saving, reading, updating and deleting,
 * with each save or delete published as a NotificationsSaved event. Updates must carry the
 * timestamp from the last save, and every save issues a new one, so a stale or unknown timestamp
 * throws DBConcurrencyException. A tenant scope for one user id hides other users' notifications
 * and limits deletes to that user. Changing a notification's owner throws
 * InvalidOperationException.
 */
using System.Collections.ObjectModel;
using System.Data;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Invoicing;
using Oblatix.ManicTime.Shared.Multitenancy;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class NotificationTests
{
    private readonly ServerFixture _fixture;

    public NotificationTests(ServerFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Builds a notification with a fixed type, text, link, dates and one translation value ("a" to
    /// "b"); with no timestamp it is saved as new.
    /// </summary>
    private static Notification New(int id, int userId, string key, RandomSequence timestamp = null, bool isNew = true)
        => new(id, userId, key, "Info", "notification.text", "/somewhere", isNew,
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["a"] = "b" }),
            new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), timestamp);

    /// <summary>
    /// Keeps every NotificationsSaved event in arrival order; errors and completion are ignored.
    /// </summary>
    private sealed class Recorder : IObserver<NotificationsSaved>
    {
        public List<NotificationsSaved> Saved { get; } = new();
        public void OnNext(NotificationsSaved value) => Saved.Add(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    [Fact]
    public async Task SavesReadsUpdatesAndDeletesPerUser()
    {
        var database = _fixture.Services.GetInstance<NotificationDatabase>();
        var recorder = new Recorder();
        using var subscription = _fixture.Services.GetInstance<IObservable<NotificationsSaved>>().Subscribe(recorder);

        // Two new notifications for different users; each comes back with a timestamp.
        var saved = await database.SaveAsync(new[] { New(9101, 501, "Key-A"), New(9102, 502, "key-b") }, default);
        Assert.All(saved, a => Assert.NotNull(a.Timestamp));
        Assert.Equal("b", (await database.GetAsync(9101, default)).TranslationValues["a"]);
        Assert.Contains(await database.GetAllAsync(default), a => a.Id == 9102 && a.UserId == 502);

        // An update with the current timestamp succeeds and returns a different timestamp, so the
        // old one is now stale.
        var updated = (await database.SaveAsync(new[] { New(9101, 501, "Key-A", saved[0].Timestamp, isNew: false) }, default)).Single();
        Assert.False(updated.IsNew);
        Assert.NotEqual(saved[0].Timestamp.Format(), updated.Timestamp.Format());

        // Inside user 501's tenant scope, 502's notification is invisible, and deleting both ids
        // removes only 9101.
        using (_fixture.Services.GetInstance<TenantScopeFactory>().Create(501))
        {
            Assert.Null(await database.GetAsync(9102, default));
            Assert.DoesNotContain(await database.GetAllAsync(default), a => a.UserId == 502);
            await database.DeleteAsync(new[] { 9101, 9102 }, default);
        }

        Assert.Null(await database.GetAsync(9101, default));
        Assert.NotNull(await database.GetAsync(9102, default));
        // Three events: the first save with two notifications, the update, and the delete, whose
        // entry has no notification after save.
        Assert.Equal(new[] { 2, 1, 1 }, recorder.Saved.Select(a => a.Notifications.Length));
        Assert.Null(recorder.Saved[2].Notifications[0].NotificationAfterSave);
        // Keys compare without regard to case and start with the user id and a slash.
        Assert.Equal(NotificationKey.Format(501, "key-a"), NotificationKey.Format(501, "KEY-A"));
        Assert.StartsWith("501/", NotificationKey.Format(501, "key-a"));
    }

    [Fact]
    public async Task RefusesStaleUnknownForeignAndChangedOwner()
    {
        var database = _fixture.Services.GetInstance<NotificationDatabase>();
        var saved = (await database.SaveAsync(new[] { New(9201, 511, "k") }, default)).Single();
        // This save succeeds and issues a new timestamp, leaving saved.Timestamp stale for the
        // next call.
        await database.SaveAsync(new[] { New(9201, 511, "k", saved.Timestamp) }, default);

        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync(new[] { New(9201, 511, "k", saved.Timestamp) }, default));
        // An id that was never saved, sent with a timestamp, is refused the same way.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync(new[] { New(9299, 511, "k", saved.Timestamp) }, default));
        var current = await database.GetAsync(9201, default);
        // Moving 9201 from user 511 to 512 with a current timestamp is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => database.SaveAsync(new[] { New(9201, 512, "k", current.Timestamp) }, default));
        using (_fixture.Services.GetInstance<TenantScopeFactory>().Create(512))
        {
            // In user 512's scope, creating a notification for 511 is refused, and updating 9201
            // is treated as an unknown id.
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.SaveAsync(new[] { New(9202, 511, "k") }, default));
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync(new[] { New(9201, 512, "k", current.Timestamp) }, default));
        }

        // The refused saves changed nothing: 9201 still belongs to 511, and 9202 was never
        // created.
        Assert.Equal(511, (await database.GetAsync(9201, default)).UserId);
        Assert.Null(await database.GetAsync(9202, default));
    }
}
