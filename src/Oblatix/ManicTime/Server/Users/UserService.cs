using System.Runtime.Versioning;
using Oblatix.ManicTime.Dtos.Users;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Nullability;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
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
    public bool CanEditUsers => true;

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
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _notificationService = notificationService;
        _timelineService = timelineService;
    }
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        _ = await _notificationService.ManageNotificationsAsync(new ManageNotificationsParameters(userId, []), new TenantInfo(), true, false, true, cancellationToken);

        var reportDefinitionDatabase = _tenantScopeFactory.ResolveInAdminOrTenantScope<ReportDefinition.IReportDefinitionDatabase>();
        reportDefinitionDatabase.DeleteUserRelatedReportDefinitions(userId);

        var personalProjectDatabase = _tenantScopeFactory.ResolveInAdminOrTenantScope<PersonalProject.IPersonalProjectDatabase>();
        personalProjectDatabase.DeleteUserRelatedPersonalProject(userId);

        var teams = await _teamDatabase.GetListAsync(cancellationToken);

        foreach (var team in teams)
        {
            if (team.UserIds.Contains(userId))
            {
                team.UserIds.Remove(userId);
                await _teamDatabase.UpdateAsync(team, cancellationToken);
            }
        }

        var leaveTypes = await _leaveTypeDatabase.GetByUserMappingAsync(_ => _.UserAccessMap.Any(_ => _.UserId == userId), cancellationToken);

        foreach (var leaveType in leaveTypes)
        {
            var usersWithoutThatType = leaveType.UserAccessMap.Where(_ => _.UserId != userId).ToList();
            if (leaveType.UserAccessMap.Count != usersWithoutThatType.Count)
            {
                leaveType.UserAccessMap.Clear();
                leaveType.UserAccessMap.AddRange(usersWithoutThatType);
                _ = await _leaveTypeDatabase.UpsertAsync(leaveType, cancellationToken);
            }
        }

        await _leaveService.DeleteUserRelatedLeavesAsync(userId, cancellationToken);
        await _screenshotsDiagnosticsService.DeleteUserRelatedSettingsAndDataAsync(userId, cancellationToken);
        await _serverRoleDatabase.DeleteForUserAsync(userId, cancellationToken);

        _ = await _userDatabase.DeleteAsync(userId, cancellationToken);
        _logger.LogTrace("Deleted id {UserId}.", userId);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _screenshotsDiagnosticsService.RemoveDeletedUserSettingsAndDataAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users.Where(_ => _.DomainUsername != null))
        {
            try
            {
                var (firstName, lastName, description) = await _windowsUserFinder.FindAsync(user.Username, user.DomainUsername, cancellationToken);
                _logger.LogDebug("{User}: Updating Active Directory info.", user);
                _ = await _userDatabase.UpdateAsync(
                    user.Id,
                    new UserUpdater(dbUser =>
                    {
                        dbUser.FirstName = firstName;
                        dbUser.LastName = lastName;
                        dbUser.Description = description;
                    }),
                    cancellationToken
                );
            } catch (UserIsNotPartOfDomainException ex)
            {
                _logger.LogDebug(ex, "{User}: Updating AD info failed, user does not exist in AD.", user);
            } catch (Exception ex)
            {
                _logger.LogDebug(ex, "{User}: Updating AD info failed.", user);
                throw;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetListAsync(cancellationToken);
        var groups = users.GroupBy(_ => _.Username, _ => _.Id);

        foreach (var group in groups)
        {
            if (group.Count() <= 1)
            {
                continue;
            }

            var users1 = group.ToList();

            for (var i = 0; i < users1.Count; i++)
            {
                var id = users1[i];

                _ = await _userDatabase.UpdateAsync(
                    id,
                    new UserUpdater(dbUser =>
                    {
                        var count = i + 1;
                        var suffix = $"_{count}";
                        dbUser.Username += suffix;
                        dbUser.LastName += suffix;
                    }),
                    cancellationToken
                );
            }
        }
    }

    ///<summary>Returns user list in the requested order.</summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var userList = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            userList.Add((await GetOrCreateUserAsync(userSource, cancellationToken)).User!);
        }

        return userList.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var lockKey = $"{userSource.Username}_{userSource.Password?.Length}_{userSource.Password?.GetHashCode()}_{userSource.IgnorePasswordCheck}";
        using var releaser = await _getOrCreateUserLock.LockAsync(lockKey).ConfigureAwait(continueOnCapturedContext: false);

        var user = await GetAsync(userSource, cancellationToken);
        if (user != null)
        {
            _logger.LogDebug("{User}: User found.", userSource);
            if (!_multitenancySettings.IsMultitenant)
            {
                _logger.LogDebug("{User}: Updating password.", userSource);
                _ = await _userDatabase.UpdateAsync(user.Id, new UserUpdater(_ => _.Password = _passwordHasher.HashPassword(userSource.Username, userSource.Password!)), cancellationToken);
            }

            return new GetOrCreateUserResult(user, IsNew: false);
        }

        if (_globalAppSettings.AllowLocalUserCreation || IsDemouser(userSource) || UserSourceProvidesValidToken(userSource))
        {
            if (IsDemouser(userSource) && await _userDatabase.GetAsync("demouser", cancellationToken) != null)
            {
                return new GetOrCreateUserResult(null, IsNew: false);
            }

            if (_licenseReader.GetServerFeatureInformation().UserCount >= Oblatix.ManicTime.Shared.License.Constants.MaxAggregationLicenseCount)
            {
                _logger.LogWarning("{User}: Maximum number of users reached for personal license", userSource);
                return new GetOrCreateUserResult(null, IsNew: false);
            }

            _logger.LogInformation("{User}: User not found, creating.", userSource);
            var type = _multitenancySettings.IsMultitenant ? UserType.NoPasswordUser : UserType.ManicTimeLocalUser;
            user = await CreateUserAsync(userSource, type, cancellationToken);
            return new GetOrCreateUserResult(user, IsNew: true);
        }

        _logger.LogInformation("{User}: User not found, creation is disabled.", userSource);
        return new GetOrCreateUserResult(null, IsNew: false);
    }

    private static bool IsDemouser(IUserSource userSource)
    {
        return userSource.Username == ManicTimeConstants.Demouser;
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        _logger.LogDebug("{User}: Fetching user.", userSource);
        var ipAddress = userSource.IpAddress;

        if (!_multitenancySettings.IsMultitenant && ipAddress == null)
        {
            throw new InvalidDataException("ipAddress cannot be null in single-tenant database.");
        }

        var user = await _userDatabase.GetAsync(userSource.Username, cancellationToken);

        switch (user?.UserType)
        {
            case UserType.ActiveDirectoryUser:
            case UserType.Windows:
                if (user.Username == userSource.ActiveDirectoryUsername)
                {
                    _logger.LogDebug("{User}: User found ({UserType}).", userSource, user.UserType);
                    return user;
                }

                break;
            case UserType.ManicTimeLocalUser:
                if (!_passwordHasher.HashPassword(userSource.Username, userSource.Password!).SequenceEqual(user.Password!))
                {
                    throw new UserNotFoundException($"User {userSource.Username} was not found.");
                }

                _logger.LogDebug("{User}: User found ({UserType}).", userSource, user.UserType);
                return user;

            case UserType.TokenAccessUser:
                if (UserSourceProvidesValidToken(userSource))
                {
                    return user;
                }

                break;

            case UserType.OidcUser:
                return user;

            case UserType.ServerAdmin:
                break;

            case null:
                _logger.LogDebug("{User}: No user record found.", userSource);
                break;

            default:
                _logger.LogWarning("{User}: Unknown UserType {UserType} ({UserId}).", userSource, user.UserType, user.Id);
                break;
        }


        _logger.LogDebug("{User}: User not found.", userSource);
        return null;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        try
        {
            var userType = user.CreateAsCollectorUser
                ? UserType.WindowsCollectorUser
                : user.Password == null
                    ? UserType.Windows
                    : !user.Username.Contains('@')
                        ? UserType.ManicTimeLocalUser
                        : UserType.ActiveDirectoryUser;

            return await CreateUserAsync(user, userType, cancellationToken);
        } catch (Exception ex)
        {
            _logger.LogError(ex, "{User}: Failed to create user record.", user);
            throw;
        }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        _logger.LogInformation("{User}: Unlocking user.", user);
        if (!user.UserIsLocked)
        {
            _logger.LogError("User does not appear to be locked: {User}", user.Username);
        }

        var dbUser = await _userDatabase.UpdateAsync(user.Username, new UserUpdater(u =>
        {
            u.UserIsLocked = false;
            u.LockedReason = LockedReason.None;
            u.UnlockDate = DateTime.UtcNow;
        }), cancellationToken);

        _logger.LogTrace(
            "{UserSource}: Unlocked user {Username} ({Id}).",
            user,
            user.Username,
            dbUser.Id
        );

        return dbUser;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        _logger.LogInformation("{User}: Locking user.", user);
        if (user.UserIsLocked)
        {
            _logger.LogError("User does not appear to be unlocked: {User}", user.Username);
        }

        var dbUser = await _userDatabase.UpdateAsync(user.Username, new UserUpdater(u =>
        {
            u.UserIsLocked = true;
            u.LockedReason = user.LockedReason;
            u.UnlockDate = null;
        }), cancellationToken);

        _logger.LogTrace(
            "{UserSource}: Locked user {Username} ({Id}).",
            user,
            user.Username,
            dbUser.Id
        );

        return dbUser;
    }
}
