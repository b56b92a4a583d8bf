/*
 * Tests the licence endpoints and the licence reader against the shared server fixture. Only the
 * administrator may save a licence, and then only a trial. Other users see no licence and get an
 * empty check result, while every key the administrator checks is refused. Tests that store a
 * licence clear the global "clientSettings" key before or after, so each starts with no saved
 * licence.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class LicenseTests
{
    private readonly ServerFixture _fixture;

    public LicenseTests(ServerFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Deleting the whole clientSettings entry removes any saved licence, after which GET answers
    /// 204.
    /// </summary>
    private async Task ClearClientSettingsAsync()
    {
        using var updater = await _fixture.Settings.GetUpdaterForGlobalScopeAsync();
        updater.Delete("clientSettings");
        await updater.CommitAsync();
    }

    [Fact]
    public async Task GetShowsNothingThenTheSavedTrialAndNothingToOtherUsers()
    {
        await ClearClientSettingsAsync();
        var admin = _fixture.Client(ServerFixture.Admin);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);

        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var license = JObject.Parse(await admin.GetStringAsync("ui-api/license"));
        Assert.Equal("trial", (string)license["licenseType"]);
        // A trial's quantity is the default screenshots limit, and the trial is written through to
        // the settings file on disk.
        Assert.Equal(SettingsPair.Default.Screenshots.Limit, (int?)license["quantity"]);
        Assert.Contains("trial", File.ReadAllText(_fixture.Settings.FilePath));

        // Another user still sees 204 while the administrator's trial is saved.
        Assert.Equal(HttpStatusCode.NoContent, (await _fixture.Client("lic-user").GetAsync("ui-api/license")).StatusCode);
        await ClearClientSettingsAsync();
    }

    [Fact]
    public async Task CheckRefusesEveryKeyAndGivesOtherUsersTheEmptyResult()
    {
        var check = "ui-api/license/check?licenseName=Some%20Name&licenseKey=ABCD-EFGH";
        // The administrator gets "Invalid" for the key; a non-administrator gets a result with no
        // error message at all.
        Assert.Equal("Invalid", (string)JObject.Parse(await _fixture.Client(ServerFixture.Admin).GetStringAsync(check))["errorMessage"]);
        Assert.Null((string)JObject.Parse(await _fixture.Client("lic-user").GetStringAsync(check))["errorMessage"]);
    }

    [Fact]
    public async Task PostSavesOnlyATrialAndOnlyForTheAdministrator()
    {
        await ClearClientSettingsAsync();
        var admin = _fixture.Client(ServerFixture.Admin);
        var refused = await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "n", licenseKey = "k" });
        // A real key is refused with 500. Another licence type is accepted but stores nothing, so
        // GET still answers 204.
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);

        // Non-administrators may not post even a trial.
        Assert.Equal(HttpStatusCode.Forbidden, (await _fixture.Client("lic-user").PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task ReaderReadsARefusedSavedKeyAsNoLicence()
    {
        using (var updater = await _fixture.Settings.GetUpdaterForGlobalScopeAsync())
        {
            // Stores "name;key" under Licensing.License in the client settings, which
            // LicenseReader reads back as no licence.
            updater.SetClientSettings(new(new DynamicSettings(null).Update("Licensing", new { License = "name;key" }).Serialize()));
            await updater.CommitAsync();
        }

        Assert.Null(_fixture.Services.GetInstance<LicenseReader>().ReadLicense());
        await ClearClientSettingsAsync();
    }

    [Fact]
    public void HiddenStringsGiveEmptyLabelAndAKeyThatTheCipherRefuses()
    {
        Assert.Equal(string.Empty, new LabelProvider().GetLabel());
        try
        {
            // With the key and IV that KeyMaterial sets, Encrypt throws an ArgumentException or
            // one of its subtypes.
            KeyMaterial.SetKey();
            KeyMaterial.SetIv();
            Assert.ThrowsAny<ArgumentException>(() => TripleDesCipher.Encrypt("secret"));
        }
        finally
        {
            // Installs a 24-byte key and an 8-byte IV so the cipher works for later code, as the
            // round trip after this block shows.
            TripleDesCipher.SetKeyProvider(Enumerable.Range(1, 24).Select(i => (byte)i).ToArray());
            TripleDesCipher.SetIvProvider(new byte[8]);
        }

        Assert.Equal("secret", TripleDesCipher.Decrypt(TripleDesCipher.Encrypt("secret")));
    }
}
