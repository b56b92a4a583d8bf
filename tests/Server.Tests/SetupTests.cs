/*
 * Exercises the setup pages over HTTP against the shared server that ServerFixture starts: the
 * JSON setup page, the obsolete XML setup page, their checkUser endpoints, and the rule that only
 * the admin may use them. Each test begins and ends with the global "setup" key deleted through
 * SetGlobal, so a setup saved by one test never reaches the next one or the other classes on the
 * same server. Posts are built with Form, which turns a flat list of name and value strings into
 * form fields. Obsolete posts go through PostObsoleteAsync, which checks the download headers
 * before parsing the XML answer.
 */
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Shares the one ServerFixture with every class in the "server" collection, so settings and users
/// written here stay visible to those classes.
/// </summary>
[Collection("server")]
public class SetupTests : IDisposable
{
    private readonly ServerFixture _server;
    /// <summary>
    /// Signed in as the fixture's admin, who is user 1 and the only user these tests expect to be
    /// let into the setup pages.
    /// </summary>
    private readonly HttpClient _admin;

    /// <summary>
    /// xunit builds a new instance for each test, so deleting "setup" here clears whatever an
    /// earlier test saved before this test sends its first request.
    /// </summary>
    public SetupTests(ServerFixture server)
    {
        _server = server;
        _admin = server.Client(ServerFixture.Admin);
        SetGlobal("setup", null);
    }

    /// <summary>
    /// Deletes "setup" again after each test so that later tests on the shared server start with no
    /// saved setup.
    /// </summary>
    public void Dispose() => SetGlobal("setup", null);

    /// <summary>
    /// A null value deletes the key rather than storing null, which is how a setting that had no
    /// earlier value is put back.
    /// </summary>
    private void SetGlobal(string key, object? value)
    {
        using var updater = _server.Settings.GetUpdaterForGlobalScopeAsync().GetAwaiter().GetResult();
        if (value == null)
        {
            updater.Delete(key);
        }
        else
        {
            updater.Set(key, value);
        }

        // Nothing written through the updater reaches the server until this commit; the using
        // declaration then disposes the updater.
        updater.CommitAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Takes the strings two at a time, so Form("a", "1", "b", "2") posts a=1 and b=2, and a name
    /// may repeat as trackingScheduleWeekdays does; an odd count would leave a last chunk of one
    /// string, and p[1] would throw on it.
    /// </summary>
    private static FormUrlEncodedContent Form(params string[] pairs)
        => new(pairs.Chunk(2).Select(p => KeyValuePair.Create(p[0], p[1])));

    /// <summary>
    /// Checking the content type and the file name here means every obsolete post also tests the
    /// download headers; the parsed root is what the tests read with Element and Descendants.
    /// </summary>
    private async Task<XElement> PostObsoleteAsync(params string[] pairs)
    {
        var response = await _admin.PostAsync("ui-api/setup-obsolete", Form(pairs));
        Assert.Equal("application/xml", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("attachment; filename=ManicTimeSettings.xml", response.Content.Headers.ContentDisposition!.ToString());
        return XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!;
    }

    /// <summary>
    /// Saves the user straight into the user database so the setup page can find it by name; a
    /// token gives it a stored access token, and a lock secret makes checkUser report it as locked.
    /// </summary>
    private Task SaveUserAsync(string name, string? token, string? lockSecret)
        => _server.Services.GetInstance<IUserDatabase>()
            .SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name, token: token, lockSecret: lockSecret));

    [Fact]
    public async Task NothingSaved_GetsAreEmpty()
    {
        // With "setup" deleted by the constructor, both pages answer an empty body, not an error
        // or an empty JSON object.
        Assert.Equal("", await _admin.GetStringAsync("ui-api/setup"));
        Assert.Equal("", await _admin.GetStringAsync("ui-api/setup-obsolete"));
    }

    [Fact]
    public async Task Post_AnswersTheJsonFile_AndGetReadsItBack()
    {
        // The client user needs a stored token because the post copies it into the file as
        // accessToken, while the password field stays absent.
        await SaveUserAsync("setup-client", "setup-token", null);

        // The spaces around serverUrl check trimming: the file holds the URL without them.
        var response = await _admin.PostAsync("ui-api/setup", Form("serverUrl", " http://server:8080 ",
            "clientUsername", "setup-client", "dataFolderOption", "custom", "dataFolder", "D:\\Data"));

        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("forbid", (string?)file["_override"]);
        Assert.Equal("D:\\Data", (string?)file["paths"]!["dataDir"]);
        Assert.Equal("http://server:8080", (string?)file["server"]!["url"]);
        Assert.Equal("setup-client", (string?)file["server"]!["username"]);
        Assert.Equal("setup-token", (string?)file["server"]!["accessToken"]);
        Assert.Null(file["server"]!["password"]);

        // GET reads back what the POST saved under "setup", so the same token comes out of this
        // second request.
        var saved = JObject.Parse(await _admin.GetStringAsync("ui-api/setup"));
        Assert.Equal("setup-token", (string?)saved["server"]!["accessToken"]);
    }

    [Fact]
    public async Task CheckUser_BothPages()
    {
        // One user without a lock secret and one with, to get the Success and Locked answers.
        await SaveUserAsync("setup-open", null, null);
        await SaveUserAsync("setup-locked", null, "lock");

        async Task<string> Check(string page, string name)
            => await _admin.GetStringAsync($"ui-api/{page}/checkUser?clientUsername={Uri.EscapeDataString(name)}");

        // ClientValidStatus: 0 Success, 1 Invalid, 2 Locked
        Assert.Equal("1", await Check("setup", "setup-nobody"));
        // The name differs in case from the stored "setup-locked" and still answers Locked, so the
        // lookup ignores case.
        Assert.Equal("2", await Check("setup", "Setup-Locked"));
        Assert.Equal("0", await Check("setup", "setup-open"));
        // An empty name is Invalid on the new page, while the obsolete page answers false for both
        // an empty name and a stored one under the current authentication.
        Assert.Equal("1", await Check("setup", ""));
        Assert.Equal("false", await Check("setup-obsolete", ""));
        Assert.Equal("false", await Check("setup-obsolete", "setup-open"));

        // The current type is read first so the finally block can restore it; if it was unset,
        // SetGlobal deletes the key again.
        var authentication = _server.Settings.GetSnapshotForGlobalScope().Get<string>("authentication.type");
        SetGlobal("authentication.type", "Windows");
        try
        {
            // Under Windows authentication a stored local name is no longer accepted.
            Assert.Equal("1", await Check("setup", "setup-open"));
            // Off Windows the domain check throws, and the catch answers Invalid / false.
            Assert.Equal("1", await Check("setup", "DOMAIN\\user"));
            Assert.Equal("false", await Check("setup-obsolete", "DOMAIN\\user"));
        }
        finally
        {
            SetGlobal("authentication.type", authentication);
        }
    }

    [Fact]
    public async Task PostObsolete_AnswersTheXmlFile_AndSavesTheJsonFile()
    {
        // The name and the key carry spaces to show trimming: the License text is the trimmed name
        // and key joined by a newline.
        var xml = await PostObsoleteAsync("licenseType", "license", "licenseName", " Name ", "licenseKey", " Key ",
            "serverUrl", "http://server", "publishTagTimeline", "true", "publishComputerUsageTimeline", "true",
            "publishInterval", "15", "loadTagsFromServerOption", "skip", "dataFolderOption", "custom", "dataFolder", "D:\\Data",
            "applicationTracking", "all", "webSiteTracking", "all", "checkForNewVersion", "true");

        Assert.Equal("Name\nKey", xml.Element("Licensing")!.Element("License")!.Value);
        Assert.Equal("D:\\Data", xml.Element("Paths")!.Element("DataDir")!.Value);
        Assert.Equal("15", xml.Element("Server")!.Element("SyncInterval")!.Value);
        // Each publish flag adds one SchemaName, tags first and then computer usage.
        Assert.Equal(new[] { "ManicTime/Tags", "ManicTime/ComputerUsage" },
            xml.Element("Server")!.Descendants("SchemaName").Select(e => e.Value));
        // Home holds "server", taken from the posted URL.
        Assert.Equal("server", xml.Element("Server")!.Descendants("Home").Single().Value);
        Assert.Equal("true", xml.Element("Upgrade")!.Element("Check")!.Value);

        // The post also saves the answers as JSON, which GET on the obsolete page returns, with
        // the license in the same joined form.
        var saved = JObject.Parse(await _admin.GetStringAsync("ui-api/setup-obsolete"));
        Assert.Equal("http://server", (string?)saved["server"]!["url"]);
        Assert.Equal("Name\nKey", (string?)saved["licensing"]!["license"]);
    }

    [Fact]
    public async Task PostObsolete_KeepsPasswordsOnlyWhenAskedTo()
    {
        // Posts both passwords with a custom logOnAs client, and each flag name is added with the
        // value "true"; updatePassword and updateClientPassword are the flags that make the posted
        // passwords count.
        string[] Post(string password, string clientPassword, params string[] flags)
            => new[] { "licenseType", "trial", "serverUrl", "http://server", "logOnAs", "custom", "clientUsername", "DOMAIN\\user",
                "clientPassword", clientPassword, "password", password, "applicationTracking", "all", "webSiteTracking", "all" }
                .Concat(flags.SelectMany(f => new[] { f, "true" })).ToArray();

        // A saved file without a server section has no client password to keep.
        await PostObsoleteAsync("applicationTracking", "all", "webSiteTracking", "all");
        // After a post that saved no server section, a post without the update flags writes no
        // Server Password.
        Assert.Null((await PostObsoleteAsync(Post("db0", "client0"))).Element("Server")!.Element("Password"));

        // With both flags set, the posted passwords go into the file, and a trial license type
        // writes "trial" as the License text.
        var first = await PostObsoleteAsync(Post("db1", "client1", "updatePassword", "updateClientPassword"));
        Assert.Equal("trial", first.Element("Licensing")!.Element("License")!.Value);
        Assert.Equal("db1", first.Element("Database")!.Element("Password")!.Value);
        Assert.Equal("client1", first.Element("Server")!.Element("Password")!.Value);

        // Without the flags, the passwords saved by the previous post are reused instead of the
        // newly posted db2 and client2.
        var second = await PostObsoleteAsync(Post("db2", "client2"));
        Assert.Equal("db1", second.Element("Database")!.Element("Password")!.Value);
        Assert.Equal("client1", second.Element("Server")!.Element("Password")!.Value);
    }

    [Fact]
    public async Task PostObsolete_TrackingListsAndSchedule()
    {
        // Weekdays repeat as one form name with two values, and each value becomes one DayOfWeek.
        var xml = await PostObsoleteAsync("trackingScheduleEnabled", "true", "trackingScheduleWeekdays", "1",
            "trackingScheduleWeekdays", "5", "trackingScheduleFrom", "8:00", "trackingScheduleTo", "17:30",
            "applicationTracking", "only", "applicationsList", " a.exe \r\n\r\nb.exe", "webSiteTracking", "except", "webSitesList", "x.com");
        var tracking = xml.Element("Tracking")!;
        Assert.Equal(new[] { "1", "5" }, tracking.Descendants("DayOfWeek").Select(e => e.Value));
        // Each weekday gets its own From, and "8:00" comes out padded to two hour digits.
        Assert.Equal(new[] { "08:00", "08:00" }, tracking.Descendants("From").Select(e => e.Value));
        Assert.Equal("17:30", tracking.Descendants("To").First().Value);
        var lists = tracking.Element("TrackingLists")!;
        // The list text is split on line breaks, trimmed, and blank lines are dropped, so " a.exe
        // \r\n\r\nb.exe" gives two entries; "only" writes a whitelist, "except" writes a
        // blacklist, and the opposite list is left out.
        Assert.Equal(new[] { "a.exe", "b.exe" }, lists.Element("ProcessWhitelist")!.Elements().Select(e => e.Value));
        Assert.Equal(new[] { "x.com" }, lists.Element("WebsiteBlacklist")!.Elements().Select(e => e.Value));
        Assert.Null(lists.Element("ProcessBlacklist"));
        Assert.Null(lists.Element("WebsiteWhitelist"));

        xml = await PostObsoleteAsync("trackingScheduleEnabled", "false", "applicationTracking", "except", "applicationsList", "c.exe",
            "webSiteTracking", "only", "webSitesList", "y.com");
        // With the schedule disabled there is no Schedule element at all.
        Assert.Null(xml.Element("Tracking")!.Element("Schedule"));
        Assert.Equal("c.exe", xml.Descendants("ProcessBlacklist").Single().Value);
        Assert.Equal("y.com", xml.Descendants("WebsiteWhitelist").Single().Value);

        xml = await PostObsoleteAsync("applicationTracking", "all", "webSiteTracking", "all");
        // With both trackings set to "all", no TrackingLists element is written.
        Assert.Null(xml.Element("Tracking")!.Element("TrackingLists"));
    }

    [Fact]
    public async Task OtherUser_IsForbidden()
    {
        // Any signed-in name other than admin is enough, because the fixture's Basic header
        // carries only the name with an empty password.
        var other = _server.Client("setup-other");
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync("ui-api/setup", Form())).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup-obsolete")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync("ui-api/setup-obsolete", Form())).StatusCode);
        // Both checkUser endpoints are forbidden too, whatever name is asked about.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup/checkUser?clientUsername=admin")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("ui-api/setup-obsolete/checkUser?clientUsername=D%5Cu")).StatusCode);
    }
}
