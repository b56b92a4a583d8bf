/*
 * Tests the user service and the user database taken from the shared server's container: creating
 * and renaming users from sources, locking, password resets, e-mail changes, deletion with its
 * cleanup, housekeeping passes and the operations one user may perform on another. Users come
 * either from Source, an IUserSource record with the OpenIdConnect type, or from local users
 * created with a lock secret. Reload reads the stored row again, deleted rows included, so asserts
 * see what was actually saved. Sql runs raw statements for rows the services don't expose. Names
 * carry an "us-" prefix so they don't collide with users other classes create on the same server.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Group;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;
using static Oblatix.ManicTime.Server.Users.ServerUserOperation;

namespace Server.Tests;

[Collection("server")]
public class UserServiceTests
{
    /// <summary>
    /// The key identifies the user across calls while the name may change; the details give the
    /// name plus " name" as the display name.
    /// </summary>
    public record Source(string UserKey, string Username) : IUserSource
    {
        /// <summary>
        /// Uses the name as the key as well.
        /// </summary>
        public Source(string username) : this(username, username) { }
        public string UserType => "OpenIdConnect";
        public string UserTypeName => UserType;
        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(Username + " name", null));
    }

    private readonly ServerFixture _fixture;
    private readonly IUserService _users;
    private readonly IUserDatabase _db;

    public UserServiceTests(ServerFixture fixture)
    {
        // Sets the cipher's key and IV before any user is saved, so the tests can decrypt stored
        // secrets with Decrypt; the cipher holds these in static state, which is why the assembly
        // runs its tests one at a time.
        TripleDesCipher.SetKeyProvider(Enumerable.Range(1, 24).Select(i => (byte)i).ToArray());
        TripleDesCipher.SetIvProvider(new byte[8]);
        _fixture = fixture;
        _users = fixture.Services.GetInstance<IUserService>();
        _db = fixture.Services.GetInstance<IUserDatabase>();
    }

    /// <summary>
    /// GetOrCreateUserAsync returns a wrapper, and only its ServerUser is kept.
    /// </summary>
    private async Task<ServerUser> SourceUser(string name) => (await _users.GetOrCreateUserAsync(new Source(name), default)).ServerUser;
    /// <summary>
    /// Local users need a lock secret to be created, so every user made here starts locked.
    /// </summary>
    private Task<ServerUser> LocalUser(string name) => _users.CreateUserAsync(new ManicTimeUser(name, lockSecret: "lock"), default);
    /// <summary>
    /// Includes users marked as deleted, so a user that is only marked still comes back, and null
    /// means the row is gone.
    /// </summary>
    private async Task<ServerUser> Reload(ServerUser user) => (await _db.GetAsync(UserDatabaseQuery.All.WithUserIds(user.UserId) with { IncludeMarkedAsDeleted = true })).SingleOrDefault();

    private long Sql(string sql, params object[] values)
    {
        using var connection = _fixture.Services.GetInstance<ServerDatabase>().Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i]);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    [Fact]
    public async Task CreateUserRefusesBadArgumentsAndSavesLockedUserArchivedPastLimit()
    {
        // A local user without a lock secret, an empty name and a name containing "@" are all
        // refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(new ManicTimeUser("us-create"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(new ManicTimeUser("", lockSecret: "lock"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(new ManicTimeUser("us-bad@", lockSecret: "lock"), default));

        // The case of the name is kept in Username but lowered in UserKey, and the lock secret is
        // stored encrypted.
        var user = await Reload(await _users.CreateUserAsync(_users.CreateUserSource("US-Create", "Us Create", lockSecret: "lock"), default));

        Assert.Equal(("ManicTime", "us-create", "US-Create", "Us Create"), (user.UserType, user.UserKey, user.Username, user.DisplayName));
        Assert.Equal("lock", TripleDesCipher.Decrypt(user.LockSecret));
        // The new user is archived because the user count is already at the license limit, as the
        // next assert shows.
        Assert.True(user.Archived);
        Assert.False(await _users.IsUserCountBelowLicenseLimitAsync(default));
    }

    [Fact]
    public async Task GetOrCreateUsersCreatesReturnsAndRenames()
    {
        // The same key twice returns the same user, and a new name under that key renames it.
        var created = await _users.GetOrCreateUserAsync(new Source("us-get-k", "us-get"), default);
        var again = await _users.GetOrCreateUserAsync(new Source("us-get-k", "us-get"), default);
        var renamed = await _users.GetOrCreateUserAsync(new Source("us-get-k", "us-got"), default);
        // The batch call returns users in input order, here one that exists and one that is new.
        var many = await _users.GetOrCreateUsersAsync(new[] { new Source("us-get-k", "us-got"), new Source("us-get-2") }, default);

        Assert.False(created.UserExisted);
        Assert.True(created.ServerUser.Archived);
        Assert.Equal("us-get name", created.ServerUser.DisplayName);
        Assert.True(again.UserExisted);
        Assert.Equal(created.ServerUser.UserId, again.ServerUser.UserId);
        // The lookup goes by key alone: the name "x" in the source plays no part.
        Assert.Equal((created.ServerUser.UserId, "us-got"), (renamed.ServerUser.UserId, (await _users.GetAsync(new Source("us-get-k", "x"))).Username));
        Assert.Equal(created.ServerUser.UserId, many[0].UserId);
        Assert.Equal("us-get-2", many[1].Username);
        // A local user that isn't stored is not created on demand; the call throws instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(new ManicTimeUser("us-not-stored"), default));
    }

    [Fact]
    public async Task LockAndUnlockUser()
    {
        var user = await LocalUser("us-lock");
        // Locking needs a lock secret, and unlocking needs a token and a cookie secret besides the
        // password and the lock secret.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.LockUserAsync(new ManicTimeUser("us-lock")));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.UnlockUserAsync(new ManicTimeUser("us-lock", password: "pw", lockSecret: "lock"), default));
        // An unknown name or a wrong lock secret gives null rather than an exception.
        Assert.Null(await _users.LockUserAsync(new ManicTimeUser("us-nobody", lockSecret: "x")));
        Assert.Null(await _users.UnlockUserAsync(new ManicTimeUser("us-nobody", null, "pw", "t", "c", "lock"), default));
        Assert.Null(await _users.UnlockUserAsync(new ManicTimeUser("us-lock", null, "pw", "t", "c", "wrong"), default));

        // A name in different case still finds the user; unlocking clears the lock secret, stores
        // the token and cookie secret encrypted, and stores a password that isn't the plain text.
        var unlocked = await _users.UnlockUserAsync(new ManicTimeUser("US-Lock", null, "pw", "t", "c", "lock"), default);
        Assert.Equal(user.UserId, unlocked.UserId);
        Assert.Null((await Reload(user)).LockSecret);
        Assert.Equal(("t", "c"), (TripleDesCipher.Decrypt(unlocked.Token), TripleDesCipher.Decrypt(unlocked.CookieSecret)));
        Assert.DoesNotContain("pw", unlocked.Password);

        // Locking again replaces the lock secret with the new one.
        await _users.LockUserAsync(new ManicTimeUser("us-lock", lockSecret: "lock2"));
        Assert.Equal("lock2", TripleDesCipher.Decrypt((await Reload(user)).LockSecret));
    }

    [Fact]
    public async Task ForgetAndResetPassword()
    {
        var user = await LocalUser("us-forget");
        await LocalUser("us-forget-locked");
        // The user is unlocked first, because a locked user gets no reset, as the null for
        // us-forget-locked shows.
        await _users.UnlockUserAsync(new ManicTimeUser("us-forget", null, "pw", "t", "c", "lock"), default);
        var date = new DateTime(2024, 5, 6, 7, 8, 9);
        // A forgotten password needs both a reset secret and a reset date.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(new ManicTimeUser("us-forget") { PasswordResetDate = date }));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(new ManicTimeUser("us-forget", passwordResetSecret: "r")));
        // A reset without a cookie secret is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordAsync(new ManicTimeUser("us-forget", null, "pw2", "t2", null, passwordResetSecret: "r"), default));
        Assert.Null(await _users.ForgetPasswordAsync(new ManicTimeUser("us-forget-locked", passwordResetSecret: "r") { PasswordResetDate = date }));
        Assert.Null(await _users.ForgetPasswordAsync(new ManicTimeUser("us-nobody", passwordResetSecret: "r") { PasswordResetDate = date }));

        await _users.ForgetPasswordAsync(new ManicTimeUser("us-forget", passwordResetSecret: "reset") { PasswordResetDate = date });
        var forgotten = await Reload(user);
        Assert.Equal(("reset", date), (TripleDesCipher.Decrypt(forgotten.PasswordResetSecret), forgotten.PasswordResetDate));

        // A wrong secret or an unknown user gives null; the right secret clears both reset fields,
        // stores the new token and changes the stored password.
        Assert.Null(await _users.ResetPasswordAsync(new ManicTimeUser("us-forget", null, "pw2", "t2", "c2", passwordResetSecret: "wrong"), default));
        Assert.Null(await _users.ResetPasswordAsync(new ManicTimeUser("us-nobody", null, "pw2", "t2", "c2", passwordResetSecret: "reset"), default));
        await _users.ResetPasswordAsync(new ManicTimeUser("us-forget", null, "pw2", "t2", "c2", passwordResetSecret: "reset"), default);
        var reset = await Reload(user);
        Assert.Equal((null, null, "t2"), (reset.PasswordResetSecret, reset.PasswordResetDate, TripleDesCipher.Decrypt(reset.Token)));
        Assert.NotEqual(forgotten.Password, reset.Password);
    }

    [Fact]
    public async Task ResetPasswordHardAndChangeEmail()
    {
        var user = await LocalUser("us-hard");
        var other = await SourceUser("us-hard-source");
        // The hard reset needs a cookie secret but no lock or reset secret, and it leaves the user
        // unlocked.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordHardAsync(new ManicTimeUser("us-hard", null, "pw", "t"), default));
        Assert.Null(await _users.ResetPasswordHardAsync(new ManicTimeUser("us-nobody", null, "pw", "t", "c"), default));

        await _users.ResetPasswordHardAsync(new ManicTimeUser("us-hard", null, "pw", "t", "c"), default);
        var reset = await Reload(user);
        Assert.Equal((null, "c"), (reset.LockSecret, TripleDesCipher.Decrypt(reset.CookieSecret)));
        Assert.NotNull(reset.Password);

        // An unknown id throws NotFoundException, while a user from an external source throws
        // UserNotFoundException, so only local users change e-mail here.
        await Assert.ThrowsAsync<NotFoundException>(() => _users.ChangeUserEmailAsync(999999, "us-x@example.com", default));
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.ChangeUserEmailAsync(other.UserId, "us-x@example.com", default));
        await _users.ChangeUserEmailAsync(user.UserId, "us-hard@example.com", default);
        var changed = await Reload(user);
        // The new address becomes both the username and the key; the password stays and the token
        // is replaced.
        Assert.Equal(("us-hard@example.com", "us-hard@example.com", reset.Password), (changed.Username, changed.UserKey, changed.Password));
        Assert.NotEqual(reset.Token, changed.Token);
    }

    [Fact]
    public async Task SetMailErrorRefusesAndSaves()
    {
        var locked = await LocalUser("us-mail");
        var unlocked = await LocalUser("us-mail-open");
        await _users.UnlockUserAsync(new ManicTimeUser("us-mail-open", null, "pw", "t", "c", "lock"), default);
        var source = await SourceUser("us-mail-source");

        // An unknown id is an argument error, external and unlocked users are refused, and only a
        // locked local user takes the mail error.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(999999, "e", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(source.UserId, "e", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(unlocked.UserId, "e", default));
        await _users.SetMailErrorAsync(locked.UserId, "bounced", default);

        Assert.Equal("bounced", (await Reload(locked)).MailError);
    }

    [Fact]
    public async Task DeleteRemovesTheUserAndItsReferencesOnly()
    {
        var a = await SourceUser("us-del-a");
        var b = await SourceUser("us-del-b");
        var now = DateTime.UtcNow;
        // Adds two timelines for a and one for b, and returns the id of a's second timeline.
        var timelineA = Sql("INSERT INTO Timelines (TimelineKey, PublishKey, UserId, EnvironmentId, SchemaName) VALUES ('us-del-a1', 'us-del-pa1', @p0, 'e', 's'), ('us-del-a2', 'us-del-pa2', @p0, 'e', 's'), ('us-del-b', 'us-del-pb', @p1, 'e', 's'); SELECT TimelineId FROM Timelines WHERE TimelineKey = 'us-del-a2'", a.UserId, b.UserId);
        // Links that timeline to a team group and gives both users an options row; after the
        // delete, the linked timeline is expected to belong to user 1 while a's other timeline is
        // removed.
        Sql("INSERT INTO TeamGroupUserTimelines VALUES (@p0, @p1); INSERT INTO UserOptions (UserId) VALUES (@p1), (@p2)", timelineA, a.UserId, b.UserId);
        var role = await _fixture.Services.GetInstance<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "us-del", new[] { a.UserId, b.UserId }, new[] { Operation.ManageUsers }));
        foreach (var user in new[] { a, b })
        {
            await _fixture.Services.GetInstance<LeaveDatabase>().SaveAsync(new Leave(0, user.UserId, 1, new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 2)));
            // Notification ids are offset by the user id so that each one is distinct.
            await _fixture.Services.GetInstance<NotificationDatabase>().SaveAsync(new[] { new Notification(60000 + user.UserId, user.UserId, "k", "t", "c", "u", true, new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()), now, now, null) }, default);
            // Both users get a screenshot folder and a user-scope setting, so the test can tell
            // that only a's are removed.
            Directory.CreateDirectory(Path.Combine(_fixture.DataDir, "Screenshots", user.UserId.ToString()));
            using var userScope = await _fixture.Settings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null);
            userScope.Set("us.value", 1);
            await userScope.CommitAsync();
        }
        var team = await _fixture.Services.GetInstance<TeamDatabase>().SaveAsync(new Team(0, "us-del", new[] { new TeamMember(a.UserId, TeamGroupUserRole.Member), new TeamMember(b.UserId, TeamGroupUserRole.Member) }));
        using (var updater = await _fixture.Settings.GetUpdaterForGlobalScopeAsync())
        {
            // Appends custom work times added by a and by b to whatever the global setting already
            // holds.
            updater.SetWorkTimeCustomWorkTime(updater.GetWorkTimeCustomWorkTime().Concat(new[] { new CustomWorkTimeSetting { UserAdded = a.UserId }, new CustomWorkTimeSetting { UserAdded = b.UserId } }).ToList());
            await updater.CommitAsync();
        }

        await _users.Delete(a.UserId, default);
        // A second delete of the same id must not throw.
        await _users.Delete(a.UserId, default);
        // Keeps only these two users' ids, since rows from other tests share the tables.
        IEnumerable<int?> Of(IEnumerable<int?> ids) => ids.Where(id => id == a.UserId || id == b.UserId);

        Assert.Null(await Reload(a));
        Assert.NotNull(await Reload(b));
        Assert.Equal(0, Sql("SELECT COUNT(*) FROM Timelines WHERE TimelineKey = 'us-del-a1'"));
        Assert.Equal(1, Sql("SELECT UserId FROM Timelines WHERE TimelineKey = 'us-del-a2'"));
        Assert.Equal(b.UserId, Sql("SELECT UserId FROM Timelines WHERE TimelineKey = 'us-del-b'"));
        Assert.Equal(0, Sql("SELECT COUNT(*) FROM UserOptions WHERE UserId = @p0", a.UserId));
        Assert.Equal(1, Sql("SELECT COUNT(*) FROM UserOptions WHERE UserId = @p0", b.UserId));
        Assert.Equal(new[] { b.UserId }, (await _fixture.Services.GetInstance<ServerRoleDatabase>().GetAllAsync()).Single(r => r.Id == role.Id).UserIds);
        Assert.Equal(new int?[] { b.UserId }, Of((await _fixture.Services.GetInstance<LeaveDatabase>().GetAllAsync()).Select(l => (int?)l.UserId)));
        Assert.Equal(new int?[] { b.UserId }, Of((await _fixture.Services.GetInstance<NotificationDatabase>().GetAllAsync(default)).Select(n => (int?)n.UserId)));
        Assert.Equal(new int?[] { b.UserId }, Of(_fixture.Settings.GetSnapshotForGlobalScope().GetWorkTimeCustomWorkTime().Select(w => w.UserAdded)));
        Assert.Equal(new[] { b.UserId }, (await _fixture.Services.GetInstance<TeamDatabase>().GetAllAsync()).Single(t => t.Id == team.Id).Members.Select(m => m.UserId));
        Assert.False(Directory.Exists(Path.Combine(_fixture.DataDir, "Screenshots", a.UserId.ToString())));
        Assert.True(Directory.Exists(Path.Combine(_fixture.DataDir, "Screenshots", b.UserId.ToString())));
        // a's user-scope value reads 0 once its scope is gone, while b still reads 1.
        Assert.Equal((0, 1), (ScopeValue(a), ScopeValue(b)));
    }

    private int ScopeValue(ServerUser user) => _fixture.Settings.GetSnapshot(new[] { new SettingsScope("User", user.UserId.ToString()) }).Get<int>("us.value");

    [Fact]
    public async Task DeactivateUsers()
    {
        var a = await SourceUser("us-deact-a");
        var b = await SourceUser("us-deact-b");

        // Deactivate returns the stored user, while DeactivateAsync returns the same instance it
        // was given.
        Assert.False((await _users.Deactivate(a, default)).IsActive);
        Assert.Same(b, await _users.DeactivateAsync(b, default));

        Assert.Equal((false, false), ((await Reload(a)).IsActive, (await Reload(b)).IsActive));
        // A user that was never saved and a null user both give null.
        Assert.Null(await _users.Deactivate(ServerUser.CreateNew("OpenIdConnect", "us-nobody", "us-nobody", ""), default));
        Assert.Null(await _users.DeactivateAsync(null, default));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferencesRemovesDeletedUsersOnly()
    {
        // The user is saved as marked deleted, so its row and team membership remain until the
        // pass removes both.
        var deleted = await _db.SaveAsync((await SourceUser("us-gone")).Delete());
        var kept = await SourceUser("us-kept");
        var team = await _fixture.Services.GetInstance<TeamDatabase>().SaveAsync(new Team(0, "us-gone", new[] { new TeamMember(deleted.UserId, TeamGroupUserRole.Member), new TeamMember(kept.UserId, TeamGroupUserRole.Member) }));

        await _users.RemoveAllDeletedUserReferencesAsync(default);

        Assert.Null(await Reload(deleted));
        Assert.Equal(new[] { kept.UserId }, (await _fixture.Services.GetInstance<TeamDatabase>().GetAllAsync()).Single(t => t.Id == team.Id).Members.Select(m => m.UserId));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResetsKeepsFreshOnes()
    {
        // A reset two days old and a reset with no date are cleared, while one set an hour ago
        // stays.
        var old = await _db.SaveAsync((await SourceUser("us-reset-old")).ForgetPassword("s", DateTime.Now.AddDays(-2)));
        // Setting the secret without ForgetPassword leaves no date, and such a reset counts as
        // expired.
        var undated = await _db.SaveAsync((await SourceUser("us-reset-undated")) with { PasswordResetSecret = "s" });
        var fresh = await _db.SaveAsync((await SourceUser("us-reset-fresh")).ForgetPassword("s", DateTime.Now.AddHours(-1)));

        await _users.RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Equal((null, null, "s"), ((await Reload(old)).PasswordResetSecret, (await Reload(undated)).PasswordResetSecret, (await Reload(fresh)).PasswordResetSecret));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesKeepsTheFirst()
    {
        // Three keys share one name up to case; the first keeps it, and the others get "_old" and
        // then "_old1" appended, each keeping its own case.
        var users = new[] { new Source("us-dup-1", "us-dup"), new Source("us-dup-2", "us-dup"), new Source("us-dup-3", "US-DUP") };
        var saved = await _users.GetOrCreateUsersAsync(users, default);

        await _users.RenameDuplicateUsernames(default);

        // The assert relies on the users coming back in the order of the ids passed.
        Assert.Equal(new[] { "us-dup", "us-dup_old", "US-DUP_old1" }, (await _db.GetUsersAsync(default, saved.Select(u => u.UserId).ToArray())).Select(u => u.Username));
    }

    [Fact]
    public async Task GetAllowedOperationsByPrivilegeAndTeam()
    {
        // User 1 is the admin the fixture signed in first.
        var admin = (await _db.GetUsersAsync(default, 1)).Single();
        var manager = await SourceUser("us-ops-manager");
        var plain = await SourceUser("us-ops-user");
        var target = await SourceUser("us-ops-target");
        await _fixture.Services.GetInstance<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "us-ops", new[] { manager.UserId }, new[] { Operation.ManageUsers }));
        // The operations any allowed viewer gets on another user; the second argument of
        // GetAllowedOperationsAsync is the acting user's id, and the admin also gets Disable,
        // ChangeGroup and the two Allow flags.
        var defaults = new[] { User, SingleClickReport, FullReport, SetPassword, ChangeEmail, Delete };

        Assert.Equal(defaults.Append(Disable).Append(ChangeGroup).Append(AllowDelete).Append(AllowDisable).ToHashSet(), await _users.GetAllowedOperationsAsync(target, 1));
        Assert.Contains(DisallowDelete, await _users.GetAllowedOperationsAsync(admin, 1));
        // The ManageUsers role gives the defaults without Delete on another user, and only the
        // report operations on the admin.
        Assert.Equal(defaults.Except(new[] { Delete }).ToHashSet(), await _users.GetAllowedOperationsAsync(target, manager.UserId));
        Assert.Equal(new[] { User, SingleClickReport, FullReport }.ToHashSet(), await _users.GetAllowedOperationsAsync(admin, manager.UserId));
        // Every user has the defaults on itself, and nothing on another user when it holds no
        // role.
        Assert.Equal(defaults.ToHashSet(), await _users.GetAllowedOperationsAsync(plain, plain.UserId));
        Assert.Empty(await _users.GetAllowedOperationsAsync(target, plain.UserId));

        await _fixture.Services.GetInstance<TeamDatabase>().SaveAsync(new Team(0, "us-ops", new[] { new TeamMember(manager.UserId, TeamGroupUserRole.TeamAdministrator), new TeamMember(target.UserId, TeamGroupUserRole.Member) }));
        // Once the manager is team administrator over target, Delete is added back.
        Assert.Equal(defaults.ToHashSet(), await _users.GetAllowedOperationsAsync(target, manager.UserId));
        // A team role reaches only the team's users: plain is in no team, so the manager's rules hold.
        Assert.Equal(defaults.Except(new[] { Delete }).ToHashSet(), await _users.GetAllowedOperationsAsync(plain, manager.UserId));
        await _fixture.Services.GetInstance<TeamDatabase>().SaveAsync(new Team(0, "us-ops-b", new[] { new TeamMember(plain.UserId, TeamGroupUserRole.TeamManager), new TeamMember(manager.UserId, TeamGroupUserRole.Member) }));
        // A team manager gets only TransferGroupRights on a member of its team, and still nothing
        // on target, who isn't in that team.
        Assert.Equal(new[] { TransferGroupRights }.ToHashSet(), await _users.GetAllowedOperationsAsync(manager, plain.UserId));
        Assert.Empty(await _users.GetAllowedOperationsAsync(target, plain.UserId));

        var otherManager = await SourceUser("us-ops-manager2");
        await _fixture.Services.GetInstance<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "us-ops2", new[] { otherManager.UserId }, new[] { Operation.ManageUsers }));
        // target is read again after joining the team; another ManageUsers holder outside that
        // team then gets only the report operations on it.
        var grouped = (await _db.GetUsersAsync(default, target.UserId)).Single();
        Assert.Equal(new[] { User, SingleClickReport, FullReport }.ToHashSet(), await _users.GetAllowedOperationsAsync(grouped, otherManager.UserId));
    }

    [Fact]
    public async Task UsersAllowedOperationsFollowUserTypeAndCurrentUser()
    {
        var local = await LocalUser("us-build-local");
        var source = await SourceUser("us-build-source");
        // Whether SetPassword is offered depends on the current authentication type, so the
        // expectation is read from settings instead of being fixed.
        var localAuth = _fixture.Settings.GetSnapshot().AuthenticationType() == "ManicTime";

        var ops = await _users.GetUsersAllowedOperationsAsync(new[] { local, source }, source.UserId);

        Assert.Equal(localAuth, ops[local.UserId].Contains(SetPassword));
        // An external user acting on itself gets DisallowDelete and no ChangeEmail, and gets no
        // Disable on the local user.
        Assert.DoesNotContain(ChangeEmail, ops[source.UserId]);
        Assert.Contains(DisallowDelete, ops[source.UserId]);
        Assert.DoesNotContain(Disable, ops[local.UserId]);
        // CheckAllowedOperationsAsync answers whether the one operation is in that set.
        Assert.True(await _users.CheckAllowedOperationsAsync(local, source.UserId, AllowDelete));
        Assert.False(await _users.CheckAllowedOperationsAsync(source, source.UserId, AllowDelete));
    }

    [Fact]
    public async Task UpdateNamesFromActiveDirectoryOnlyUnderWindowsAuthentication()
    {
        var user = await SourceUser("us-ad");
        var previous = _fixture.Settings.GetSnapshotForGlobalScope().Get<string>("authentication.type");

        // Under the current authentication type the update leaves the stored user unchanged.
        await _users.UpdateNamesFromActiveDirectoryAsync(new[] { user }, default);
        Assert.Equal(user, await Reload(user));

        await SetAuthenticationType("Windows");
        try
        {
            // Off Windows the directory lookup is expected to throw PlatformNotSupportedException;
            // on Windows the call is skipped.
            if (!OperatingSystem.IsWindows())
                await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _users.UpdateNameFromActiveDirectoryAsync(user, default));
        }
        finally
        {
            await SetAuthenticationType(previous);
        }
    }

    private async Task SetAuthenticationType(string type)
    {
        using var updater = await _fixture.Settings.GetUpdaterForGlobalScopeAsync();
        updater.Set("authentication.type", type);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task TimelineErrorMessageNamesKnownTimelines()
    {
        var owner = await SourceUser("us-err");
        // A timeline with a device name, owned by a user whose display name comes from Source.
        Sql("INSERT INTO Timelines (TimelineKey, PublishKey, UserId, EnvironmentId, SchemaName, DeviceDisplayName) VALUES ('us-err-tl', 'us-err-p', @p0, 'e', 'ManicTime/Tags', 'us-device')", owner.UserId);
        var helper = _fixture.Services.GetInstance<ErrorHelper>();

        // A known key lists the key, the owner's display name, the device and the schema before
        // the exception text, while an unknown key gives only the key.
        Assert.StartsWith("Error on timeline us-err-tl, us-err name, us-device, ManicTime/Tags. System.Exception: boom", await helper.CreateTimelineErrorMessageAsync(new Exception("boom"), "us-err-tl", default));
        Assert.StartsWith("Error on timeline us-none. System.Exception: boom", await helper.CreateTimelineErrorMessageAsync(new Exception("boom"), "us-none", default));
    }
}
