using Autofac;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.Ldap;
using Oblatix.ManicTime.Server.Security.ServerFeatures;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Extensions;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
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
        private readonly ITenantScopeFactory _tenantScopeFactory;

        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly LicenseProvider _licenseReader;
        private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
        public bool CanEditUsers => true;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            ITenantScopeFactory tenantScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _tenantScopeFactory = tenantScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            await _userDatabase.DeleteAsync(userId, cancellationToken);
            await _screenshotsDiagnosticsService.ClearErrorsAsync(cancellationToken);
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await _teamDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
            await _leaveTypeDatabase.DeleteAllDeletedUserLeaveTypesAsync(cancellationToken);
            await _leaveService.RemoveAllDeletedUserReferencesAsync(cancellationToken);        
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            foreach (var user in users)
            {
                if (user.Password == null && user.SourceProvider != null)
                {
                    var name = _windowsUserFinder.TryGetDisplayName(user.SourceProvider, user.Username);

                    if (name != null)
                    {
                        user.Fullname = name;

                        var sourceProvider = new WindowsSourceProvider(_windowsUserFinder.ResolveDomain(user.SourceProvider.Domain));
                        await _userDatabase.CreateOrSetUserAsync(sourceProvider, user, cancellationToken);
                    }
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var allUsers = await _userDatabase.GetAllUsersIncludingDeletedAsync(cancellationToken);
            var duplicates = allUsers.ToLookup(x => x.Username).Where(x => x.Count() > 1);

            foreach (var users in duplicates)
            {
                foreach (var user in users)
                {
                    var domainString = user.DomainId != null
                        ? (await _userDatabase.GetSourceProviderAsync(user.DomainId.Value, cancellationToken))?.Domain
                        : null;

                    if (domainString == null)
                    {
                        continue;
                    }

                    var domain = _windowsUserFinder.ResolveDomain(domainString);
                    user.Username = $"{domain}\\{user.Username}";

                    var sourceProvider = new WindowsSourceProvider(domain);
                    await _userDatabase.CreateOrSetUserAsync(sourceProvider, user, cancellationToken);
                }
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            var serverUsers = new List<ServerUser>();
            
            foreach (var userSource in userSources)
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken);

                if(result.ServerUser != null)
                    serverUsers.Add(result.ServerUser);
            }

            return serverUsers.ToArray();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var logger = ServerApp.Container.Resolve<LoggingModule>();

            using (await _getOrCreateUserLock.WaitAsync(userSource.Username, cancellationToken))
            {
                var existingUser = await GetAsync(userSource, cancellationToken);
                
                if (existingUser != null)
                {
                    if (existingUser.Fullname != userSource.Fullname)
                    {
                        existingUser.Fullname = userSource.Fullname ?? string.Empty;
                        await SaveUserAsync(existingUser, cancellationToken);
                    }

                    return new GetOrCreateUserResult(existingUser);
                }
                else if (userSource.UserGroupName != null)
                {
                    logger.Server.Info($"User '{userSource.Username}' does not exist in database. Creating...");

                    var user = new ManicTimeUser(userSource.Username, userSource.Fullname, null, UserState.Activated, userSource.SourceProvider, userSource.UserGroupName, null, _licenseReader.IsTrial);
                    var serverUser = await CreateUserAsync(user, cancellationToken);
                    
                    if (_multitenancySettings.IsEnabled)
                    {
                        _notificationService.SendNotificationToAllSystemAdministrators($"User '{userSource.Username}' was created. Please visit the Users page to assign this user to a server and grant them server roles.", "You were granted access to ManicTime Server.");
                    }

                    return new GetOrCreateUserResult(serverUser);
                }
                else
                {
                    logger.Server.Info($"User '{userSource.Username}' does not exist in database, but no information about user's account type is provided. Skipping...");
                    return new GetOrCreateUserResult(null);
                }
            }
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var serverUser = await _userDatabase.GetUserAsync(userSource.Username, cancellationToken);
            if (serverUser == null)
            {
                return null;
            }

            if (serverUser.SourceProviderId != null)
            {
                var sourceProvider = await _userDatabase.GetSourceProviderAsync(serverUser.SourceProviderId.Value, cancellationToken);

                if (sourceProvider == null)
                {
                    throw new InternalAppException($"Database could not find a specific SourceProvider with ID: {serverUser.SourceProviderId.Value}");
                }

                serverUser.SourceProvider = sourceProvider;
            }

            return serverUser;
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            ServerUser createdServerUser = null;

            await _tenantScopeFactory.RunWithoutTenantScopeAsync(async () =>
            {
                var result = await TryCreateUserWithOptionallyDisabledChecks(user, cancellationToken);

                if (result.Success)
                {
                    createdServerUser = result.ServerUser;
                }
                else
                {
                    throw new InternalAppException(result.ErrorMessage);
                }
            });

            return createdServerUser;
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var res = await _windowsUserFinder.SetUserLockedAsync(false, user.Username, cancellationToken);

            if (res.Success == false)
            {
                // Could not unlock user in Active Directory
                throw new InternalAppException(res.ErrorMessage);
            }

            user.Username = res.UserDisplayName;
            var createdUser = await CreateUserAsync(user, cancellationToken);
            return createdUser;
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var res = await _windowsUserFinder.SetUserLockedAsync(true, user.Username, cancellationToken);

            if (res.Success == false)
            {
                // Could not lock user in Active Directory
                throw new InternalAppException(res.ErrorMessage);
            }

            user.Username = res.UserDisplayName;
            var createdUser = await CreateUserAsync(user, cancellationToken);
            return createdUser;
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            if (manicTimeUser.SourceProvider != null)
            {
                throw new InternalAppException("Internal error: Password can be removed only from local ManicTime users");
            }

            manicTimeUser.Password = null;
            manicTimeUser.TokenSecret = Guid.NewGuid().ToString();
            await _userDatabase.CreateOrSetUserAsync(null, manicTimeUser, cancellationToken);

            return manicTimeUser;
        }
        
        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            if (manicTimeUser.SourceProvider != null)
            {
                throw new InternalAppException("Internal error: Can set password only for local ManicTime users");
            }

            manicTimeUser.Password = _passwordHasher.Hash(manicTimeUser.Password);
            await _userDatabase.CreateOrSetUserAsync(null, manicTimeUser, cancellationToken);

            return manicTimeUser;
        }
    }
}
