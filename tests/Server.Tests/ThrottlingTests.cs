/*
 * Drives RequestThrottlingMiddleware directly with hand-built HttpContexts, each middleware read
 * from its own settings file holding one rule and an optional default rule. The next delegate
 * waits on _running, so a request that gets through stays in flight. A refused request returns 429
 * at once, and a running or queued request shows as a task that is not completed. Completing
 * _running at the end lets the held requests finish with 200.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class ThrottlingTests
{
    /// <summary>
    /// One source is shared by every middleware in the test, so a single SetResult releases all
    /// held requests.
    /// </summary>
    private readonly TaskCompletionSource _running = new();

    [Fact]
    public async Task RulesLimitPerUserPerAddressAndQueueWhileThereIsRoom()
    {
        // A queue length of 0 turns away anything over the limit at once instead of making it
        // wait.
        var perUser = Middleware("""{ "maxConcurrencyPerUser": 1, "maxQueueLength": 0 }""");
        var first = Send(perUser, 1, "127.0.0.1");
        Assert.Equal(429, await Send(perUser, 1, "127.0.0.2"));
        // Another user from the same address isn't counted against user 1, so it runs and stays
        // pending.
        Assert.False(Send(perUser, 2, "127.0.0.1").IsCompleted);

        var perAddress = Middleware("""{ "maxConcurrencyPerIp": 1, "maxQueueLength": 0 }""");
        _ = Send(perAddress, 1, "127.0.0.1");
        Assert.Equal(429, await Send(perAddress, 2, "127.0.0.1"));
        Assert.False(Send(perAddress, 1, "127.0.0.2").IsCompleted);

        // One request runs and one waits in the single queue slot, so a third gets 429.
        var queued = Middleware("""{ "maxConcurrency": 1, "maxQueueLength": 1 }""");
        _ = Send(queued, 1, "127.0.0.1");
        var waiting = Send(queued, 2, "127.0.0.1");
        Assert.Equal(429, await Send(queued, 3, "127.0.0.1"));

        // A configured rule without limits replaces the default rule of the same filter.
        var replaced = Middleware("""{ "filters": [ { "path": "/X" } ] }""", """{ "filters": [ { "path": "/x" } ], "maxConcurrency": 0 }""");
        Assert.False(Send(replaced, 1, "127.0.0.1").IsCompleted);

        _running.SetResult();
        Assert.Equal(200, await first);
        Assert.Equal(200, await waiting);
    }

    private RequestThrottlingMiddleware Middleware(string rule, string defaultRule = null)
    {
        var path = Path.GetTempFileName();
        // The doubled braces mark the interpolation holes, and a null defaultRule leaves the
        // defaultRules array empty.
        File.WriteAllText(path, $$"""
            { "Global": { "web": { "throttling": { "rules": [ {{rule}} ], "defaultRules": [ {{defaultRule}} ] } } } }
            """);
        return new RequestThrottlingMiddleware(_ => _running.Task, new GlobalAppSettings(path, new ServerSettingsScopesAccessor()));
    }

    private static async Task<int> Send(RequestThrottlingMiddleware middleware, int userId, string address)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = "/x";
        context.Connection.RemoteIpAddress = IPAddress.Parse(address);
        // The user comes from the RequestStore, not the context, and path and method are the same
        // for every request, so only UserId and the remote address tell requests apart.
        await middleware.Invoke(context, new RequestStore { User = new ServerUser { UserId = userId } });
        return context.Response.StatusCode;
    }
}
