/*
 * Integration tests against a running server fixture. They cover the startup folders and log,
 * sign-in that creates users and archives one beyond the licence, role-based authorization,
 * per-user settings overriding global ones, request throttling, telemetry sampling and absolute
 * link building. Tests reach the server through the fixture's HTTP client for a given user name
 * (or null for no sign-in), or take services straight from its container. Tests that change stored
 * settings or roles remove those changes before they end, because the fixture's settings store is
 * seen by later tests.
 */
using System.Net;
using System.Text;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so settings these tests
/// change and restore are not seen mid-change by another test of the collection.
/// </summary>
[Collection("server")]
public class HostTests
{
    private readonly ServerFixture _server;

    public HostTests(ServerFixture server) => _server = server;

    [Fact]
    public void StartCreatesTheFoldersAndLogsTheStart()
    {
        // The logs folder comes from the global settings. "Host environment type: Console" in the
        // log shows the fixture runs the host outside the Windows service path.
        var logsDir = _server.Settings.GetSnapshotForGlobalScope().LogsDir();
        Assert.True(Directory.Exists(_server.DataDir));
        var log = File.ReadAllText(Path.Combine(logsDir, "server.log"));
        Assert.Contains("Application started", log);
        Assert.Contains("Host environment type: Console", log);
    }

    [Fact]
    public async Task SignInGetsOrCreatesTheUserAndArchivesPastTheLicenceLimit()
    {
        // A null user sends no sign-in, so the licence endpoint answers 401 instead of running.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Client(null).GetAsync("ui-api/license")).StatusCode);

        // The first signed-in request under a new name makes the server get or create that user;
        // the response itself is not checked.
        await _server.Client("host-second").GetAsync("");

        var users = await _server.Services.GetInstance<IUserDatabase>().GetAllUsersAsync();
        // User id 1 is the fixture's administrator. The new user is stored but archived, and its
        // licence post is refused with 403.
        Assert.Equal(ServerFixture.Admin, users.Single(u => u.UserId == 1).Username);
        Assert.True(users.Single(u => u.Username == "host-second").Archived);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.Client("host-second").PostAsync("ui-api/license",
            new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
    }

    [Fact]
    public async Task TheFirstUserMayDoAllButModifyNotAllowedOthersWhatTheirRolesGive()
    {
        var roles = _server.Services.GetInstance<ServerRoleDatabase>();
        // A role granting only ManageUsers to user 1001; the saved role that comes back is the one
        // deleted at the end.
        var role = await roles.SaveAsync(new ServerRole(0, "host-role", new[] { 1001 }, new[] { Operation.ManageUsers }));
        // Builds an Authorizer for a request whose user has just an id, checking operations
        // against the role database.
        Authorizer For(int userId) => new(new RequestStore { User = new ServerUser { UserId = userId } }, roles);

        // User 1 may EditSettings, which the new role does not give, yet is refused
        // ModifyNotAllowed. User 1001 gets only what its role lists, and 1002, in no role, makes
        // AssertAuthorizationAsync throw.
        Assert.True(await For(1).IsAuthorizedAsync(Operation.EditSettings));
        Assert.False(await For(1).IsAuthorizedAsync(Operation.ModifyNotAllowed));
        Assert.True(await For(1001).IsAuthorizedAsync(Operation.ManageUsers));
        Assert.False(await For(1001).IsAuthorizedAsync(Operation.EditSettings));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => For(1002).AssertAuthorizationAsync(Operation.ManageUsers));

        await roles.DeleteAsync(new[] { role });
    }

    [Fact]
    public async Task RequestsReadTheirUsersSettingsOverTheGlobalOnes()
    {
        // A settings scope of type "User" for user id 77; the same key is then written once
        // globally and once in this scope.
        var user77 = new[] { new SettingsScope("User", "77") };
        await SetAsync(SettingsScope.GlobalScopes, "hostTests.value", "global");
        await SetAsync(user77, "hostTests.value", "user 77");
        string read = null;
        // The next pipeline step only records the value visible while the middleware has applied
        // the request user's scopes.
        var readingMiddleware = new SettingsScopeMiddleware(_ =>
        {
            read = _server.Settings.GetSnapshot().Get<string>("hostTests.value");
            return Task.CompletedTask;
        });
        var accessor = _server.Services.GetInstance<ServerSettingsScopesAccessor>();

        // User 77 reads its own value, while user 78 has none and falls back to the global one.
        // Scopes is null afterwards, so the scopes last only for the call.
        await readingMiddleware.Invoke(new DefaultHttpContext(), new RequestStore { User = new ServerUser { UserId = 77 } }, accessor);
        Assert.Equal("user 77", read);
        await readingMiddleware.Invoke(new DefaultHttpContext(), new RequestStore { User = new ServerUser { UserId = 78 } }, accessor);
        Assert.Equal("global", read);
        Assert.Null(accessor.Scopes);

        // Passing null deletes the keys, leaving the stored settings as they were before the test.
        await SetAsync(SettingsScope.GlobalScopes, "hostTests.value", null);
        await SetAsync(user77, "hostTests.value", null);
    }

    [Fact]
    public async Task ARuleWithoutRoomAnswers429WithRetryAfterAndNoRulesThrottleNothing()
    {
        // One rule for /host-throttled with no concurrency and no queue, so every matching request
        // is rejected at once. Retry-After must fall between minRetryAfter and maxRetryAfter, here
        // 3 to 4 seconds.
        await SetAsync(SettingsScope.GlobalScopes, "web.throttling", JObject.Parse("""
            { "minRetryAfter": 3, "maxRetryAfter": 4,
              "rules": [ { "filters": [ { "path": "/host-throttled" } ], "maxConcurrency": 0, "maxQueueLength": 0 } ] }
            """));

        var throttled = await _server.Client(null).GetAsync("host-throttled");
        Assert.Equal(HttpStatusCode.TooManyRequests, throttled.StatusCode);
        Assert.InRange(throttled.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 3, 4);
        // A path that no rule matches passes through and gets 404, since no endpoint exists for
        // it.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Client(null).GetAsync("host-other")).StatusCode);

        await SetAsync(SettingsScope.GlobalScopes, "web.throttling", null);
        // Once the throttling key is deleted, the formerly throttled path also reaches routing and
        // gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Client(null).GetAsync("host-throttled")).StatusCode);
    }

    [Fact]
    public void SamplingKeepsEveryTraceOfAnExcludedCategoryOrSeverity()
    {
        var next = new Collector();
        // Traces at Error severity, or in a category under "Excluded.", are the ones this
        // processor must keep.
        var processor = new ExtendedSamplingTelemetryProcessor(next, new[] { "Excluded." }, SeverityLevel.Error);

        processor.Process(new TraceTelemetry("a", SeverityLevel.Error));
        processor.Process(new TraceTelemetry("b", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Excluded.Category" } });
        processor.Process(new TraceTelemetry("c", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Other" } });

        // All three traces reach the next processor. The two kept ones are marked with 100 percent
        // sampling, while "c" is left unmarked (null).
        Assert.Equal(new double?[] { 100, 100, null }, next.Items.Select(i => ((ISupportSampling)i).SamplingPercentage));
    }

    [Fact]
    public void LinksAreAbsoluteToTheCurrentRequest()
    {
        var context = new DefaultHttpContext();
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("localhost:8080");
        context.Request.PathBase = "/dir";
        // HttpContextAccessor keeps the context in a static AsyncLocal, so the context set on this
        // throwaway instance is what any accessor returns in this async flow; the finally block
        // clears it again.
        new HttpContextAccessor { HttpContext = context };
        try
        {
            var uri = _server.Services.GetInstance<IUris>().TimelineUpdatedActivities("key",
                new DateTime(2024, 1, 2, 3, 4, 5), new DateTime(2024, 1, 3), RandomSequence.Parse("ff"));

            // The link takes scheme, host and path base from the request. Times are written
            // without an offset, and the sequence "ff" as 16 zero-padded hex digits.
            Assert.Equal("http://localhost:8080/dir/api/timelines/key/activities"
                         + "?fromTime=2024-01-02T03:04:05&toTime=2024-01-03T00:00:00&updatedAfterTimestamp=00000000000000ff", uri);
            // Without a sequence, the updatedAfterTimestamp parameter is left out.
            Assert.EndsWith("/activities?fromTime=2024-01-02T03:04:05&toTime=2024-01-03T00:00:00", _server.Services.GetInstance<IUris>()
                .TimelineUpdatedActivities("key", new DateTime(2024, 1, 2, 3, 4, 5), new DateTime(2024, 1, 3), null));
        }
        finally
        {
            new HttpContextAccessor { HttpContext = null };
        }
    }

    /// <summary>
    /// Writes one key in the given scopes, or deletes it when value is null. Nothing is stored
    /// until CommitAsync, and the updater is disposed afterwards.
    /// </summary>
    private async Task SetAsync(SettingsScope[] scopes, string key, object value)
    {
        using var updater = await _server.Settings.GetUpdaterAsync(scopes, null);
        if (value == null)
        {
            updater.Delete(key);
        }
        else
        {
            updater.Set(key, value);
        }

        await updater.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// A terminal processor that keeps every item it is given, in order, so the test can read what
    /// the sampling processor passed on.
    /// </summary>
    private class Collector : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = new();

        public void Process(ITelemetry item) => Items.Add(item);
    }
}
