/*
 * Declares a user service whose constructor stores its collaborators in read-only fields: user,
 * role, team and leave databases, leave, timeline, screenshot-diagnostics and notification
 * services, password hashing, token generation, tenant scoping and settings. Every field is set
 * once at construction, and the license reader is pulled from the service provider rather than
 * passed in directly.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Keyed async lock created once per service instance, so any serialization it gives holds only
    /// among callers sharing this instance; the meaning of the true argument is set by
    /// AsyncLockWithKey.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly TenantScopeFactory _tenantScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly LicenseReader _licenseReader;
    /// <summary>
    /// Fixed at true, so callers checking this service always see users as editable.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// Takes sixteen dependencies and stores fifteen of them; serviceProvider itself is not kept
    /// and is used only to resolve the license reader.
    /// </summary>
    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, TenantScopeFactory tenantScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider)
    {
        _userDatabase = userDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
        _multitenancySettings = multitenancySettings;
        _tenantScopeFactory = tenantScopeFactory;
        _globalAppSettings = globalAppSettings;
        _serverRoleDatabase = serverRoleDatabase;
        _leaveService = leaveService;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _logger = logger;
        _teamDatabase = teamDatabase;
        _passwordHasher = passwordHasher;
        _windowsUserFinder = windowsUserFinder;
        _tokenGenerator = tokenGenerator;
        // GetRequiredService throws InvalidOperationException when no LicenseReader is registered,
        // so the service then cannot be constructed at all.
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _notificationService = notificationService;
        _timelineService = timelineService;
    }
}
