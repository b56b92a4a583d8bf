namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

using System.DirectoryServices.AccountManagement;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
    private readonly IAuthorizer _authorizer;
    /// <summary>
    /// The deployment file is read from snapshots of these settings and written through a
    /// global-scope updater.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;

    public SetupObsoleteController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
    {
        _authorizer = authorizer;
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object?> Get(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

        // With no stored deployment file, the action returns null and does no conversion.
        var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
        if (deploymentFile == null)
        {
            return null;
        }

        // Passes true for the waitingForEndpoints argument, unlike CheckUser and the save path,
        // which pass false.
        deploymentFile.EnsureValid(true);
        var manicTimeSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);

        return manicTimeSettings;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

        // Callers with ModifyNotAllowed get true without any domain lookup, matching the save
        // path, which skips writing for them.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
        {
            return true;
        }

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return false;
            }

            var splitByBackslash = clientUsername.Split('\\');
            if (splitByBackslash.Length != 2)
            {
                return false;
            }

            // Without a password update, the submitted password is ignored and the stored server
            // password is checked instead; with no stored file or server section it becomes null.
            if (!updateClientPassword)
            {
                var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
                deploymentFile?.EnsureValid(waitingForEndpoints: false);
                clientPassword = deploymentFile?.Server?.Password;
            }

            // The first part names the domain to contact, and the second part is the account
            // validated there.
            using var context = new PrincipalContext(ContextType.Domain, splitByBackslash[0]);
            return context.ValidateCredentials(splitByBackslash[1], clientPassword);
        }
        catch (Exception ex)
        {
            // Any failure, such as an unreachable domain, is logged and reported as false, not as
            // an error response.
            ApplicationLog.WriteError(ex);
            return false;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task<object?> Post(string licenseType, string licenseName, string licenseKey,
        // server settings
        string? serverUrl,
        bool publishTagTimeline,
        bool publishTagTimelineLegacy,
        bool publishComputerUsageTimeline,
        bool publishApplicationsTimeline,
        bool publishDocumentsTimeline,
        bool publishScreenshots,
        string loadTagsFromServerOption,
        string? publishInterval,
        bool hideIcon,
        string? password,
        bool allowUserSettingsEdit,
        bool allowUserOffTheRecord,
        string dataFolderOption,
        string dataFolder,
        bool checkForNewVersion,
        // advanced settings
        int awayWhenInactiveFor,
        bool showAwayView,
        bool enableScreenshots,
        bool trackPrivateBrowsing,
        bool trackingScheduleEnabled,
        string[] trackingScheduleWeekdays,
        string trackingScheduleFrom,
        string trackingScheduleTo,
        string applicationTracking,
        string? applicationsList,
        string webSiteTracking,
        string? webSitesList,
        string logOnAs,
        string? clientUsername,
        string? clientPassword,
        bool updateClientPassword,
        bool updatePassword)
    {
        // Request cancellation is not observed here or in the save.
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

        var publicSettings = new ManicTimeSettings();

        var newDeploymentFile = new JsonDeploymentFile();

        // Paths is set only for the "custom" option with a non-empty folder; otherwise it keeps
        // its default.
        if (dataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(dataFolder))
            {
                newDeploymentFile.Paths = new PathsSettings {DataDir = dataFolder};
            }
        }

        if (hideIcon)
        {
            newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
        }

        // A blank or whitespace-only password leaves Database unset. A given one may still be
        // replaced by the stored password during the save.
        if (!string.IsNullOrEmpty(password?.Trim()))
        {
            newDeploymentFile.Database = new DatabaseSettings {Password = password.Trim()};
        }

        newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;

        newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

        newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
        // The away notification needs the tray icon, so hideIcon=true forces it off whatever
        // showAwayView is.
        newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
        newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
        newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

        ParseJsonTrackingSchedule(newDeploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays,
           trackingScheduleFrom, trackingScheduleTo);

        // "license" needs both name and key and stores them as "name\nkey"; "trial" stores the
        // literal; any other type leaves License as it was.
        if (licenseType == "license")
        {
            if (!string.IsNullOrEmpty(licenseKey?.Trim()) && !string.IsNullOrEmpty(licenseName?.Trim()))
            {
                newDeploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
            }
        }
        else if (licenseType == "trial")
        {
            newDeploymentFile.Licensing.License = "trial";
        }

        publicSettings.Upgrade = new ManicTimeSettingsUpgrade
        {
            Check = checkForNewVersion
        };
        newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

        ParseJsonTrackingLists(newDeploymentFile, applicationTracking, applicationsList, webSiteTracking,
            webSitesList);

        // The server section is built only for a non-blank URL; otherwise every publish, tag and
        // log-on field is ignored.
        if (!string.IsNullOrEmpty(serverUrl?.Trim()))
        {
            var server = new SettingsServer
            {
                Url = serverUrl.Trim()
            };

            var settingsServerTimelines = new List<SettingsServerTimelineDto>();

            if (publishTagTimeline)
            {
                // Only the tag timeline can have a Home: "server" normally, null when legacy
                // publishing is chosen.
                settingsServerTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = publishTagTimelineLegacy ? null : "server",
                    SchemaName = "ManicTime/Tags"
                });
            }

            if (publishComputerUsageTimeline)
            {
                settingsServerTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/ComputerUsage"
                });
            }

            if (publishApplicationsTimeline)
            {
                settingsServerTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/Applications"
                });
            }

            if (publishDocumentsTimeline)
            {
                settingsServerTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/Documents"
                });
            }

            // With no timelines checked this is an empty array, not null.
            server.Timelines = settingsServerTimelines.ToArray();
            server.PublishScreenshots = publishScreenshots;

            // A null or non-numeric interval leaves SyncInterval at its default; "15" sets 15.
            if (int.TryParse(publishInterval, out var publishIntervalInt))
            {
                server.SyncInterval = publishIntervalInt;
            }

            // "skip" leaves ApproveTagsType untouched; any other option goes through the mapper.
            if (loadTagsFromServerOption != "skip")
            {
                server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
            }

            if (logOnAs == "custom")
            {
                // The username is trimmed but the password is stored as given.
                // SaveSetupSettingsJsonAsync may overwrite it.
                if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                {
                    server.Username = clientUsername.Trim();
                    server.Password = clientPassword;
                }
            }

            newDeploymentFile.Server = server;
        }

        var resultDeploymentFile = await SaveSetupSettingsJsonAsync(newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

        // The response is built from the saved file, after stored passwords have been brought
        // back, not from the raw form values.
        var manicTimeSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(resultDeploymentFile);
        var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
        var serializedToXml = serializer.Serialize(manicTimeSettings, false, true, true);
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(serializedToXml));

        Response.ContentType = MediaTypes.ApplicationXml;
        // Marks the XML as an attachment, so a browser downloads it as ManicTimeSettings.xml.
        Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");

        return stream;
    }

    /// <summary>
    /// Merges passwords from the stored file into the new one, validates it, saves it when allowed,
    /// and returns it either way so Post can still produce the download.
    /// </summary>
    private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile,
        bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        var currentDeploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());

        if (currentDeploymentFile != null)
        {
            currentDeploymentFile.EnsureValid(false);
        }

        // Without a client password update, the server password is taken from the stored file when
        // a username is set and cleared otherwise. For example, username set and stored password
        // present: the stored one wins over the form value.
        if (!updateClientPassword)
        {
            if (newDeploymentFile.Server != null)
            {
                newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                    ? null
                    : currentDeploymentFile?.Server?.Password;
            }
        }

        // Only a non-empty submitted database password is swapped for the stored one, which may be
        // null. A blank submission leaves Database unset, so nothing stored is carried over.
        if (!updatePassword)
        {
            if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
            {
                newDeploymentFile.Database!.Password = currentDeploymentFile?.Database?.Password;
            }
        }

        // Validation runs after the password merge, so it sees the values that will actually be
        // written.
        newDeploymentFile.EnsureValid();

        if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
        {
            // The updater is disposed when the block ends. SetDeploymentFile only stages the
            // change, and CommitAsync persists it.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

            GlobalAppSettingsExtensions.SetDeploymentFile(updater, newDeploymentFile);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return newDeploymentFile;
    }

    /// <summary>
    /// Returns null for null input. Otherwise it returns the lines, with empty entries removed and
    /// each one trimmed, for example " a.exe \n\n b.exe" gives ["a.exe", "b.exe"].
    /// </summary>
    private string[]? SplitTrackingList(string? strings)
    {
        if (strings == null)
        {
            return null;
        }

        return strings.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
    }

    /// <summary>
    /// Writes one schedule entry per selected weekday, each with the same from/to window. Does
    /// nothing when the schedule is disabled or no weekdays arrive.
    /// </summary>
    private void ParseJsonTrackingSchedule(JsonDeploymentFile newDeploymentFile, bool trackingScheduleEnabled,
        string[]? trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
    {
        if (!trackingScheduleEnabled)
        {
            return;
        }

        if (trackingScheduleWeekdays is null)
        {
            return;
        }

        // Bad time or weekday strings throw here or in int.Parse below, and the exception
        // propagates out of Post.
        var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
        var trackTo = TimeSpan.Parse(trackingScheduleTo);

        // Each weekday string is parsed as an integer day, and times are formatted as
        // hours:minutes, so "08:00:00" becomes "08:00".
        newDeploymentFile.Tracking.Schedule = new TrackingScheduleDto
        {
            Days = trackingScheduleWeekdays.Select(i => new Day(int.Parse(i), new[]
                {
                    new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}")
                }
            )).ToArray()
        };
    }

    private void ParseJsonTrackingLists(JsonDeploymentFile newDeploymentFile, string applicationTracking, string? applicationsList,
        string webSiteTracking, string? webSitesList)
    {
        // The list object exists only when either kind of tracking is not "all". Without that, the
        // assignments below would hit a null TrackingLists, and they run only for "only" or
        // "except", which both pass this test.
        if (applicationTracking != "all" || webSiteTracking != "all")
        {
            newDeploymentFile.Tracking.TrackingLists = new TrackingListsDto {IncludeChildProcesses = false};
        }

        // "only" fills the whitelist and "except" the blacklist; other values leave both unset.
        if (applicationTracking == "only")
        {
            newDeploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
        }
        else if (applicationTracking == "except")
        {
            newDeploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
        }

        // Websites follow the same rule and share the list object with applications.
        if (webSiteTracking == "only")
        {
            newDeploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
        }
        else if (webSiteTracking == "except")
        {
            newDeploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
        }
    }
}
