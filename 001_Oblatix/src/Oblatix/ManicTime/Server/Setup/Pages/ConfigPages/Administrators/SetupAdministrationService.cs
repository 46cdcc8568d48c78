using System;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;

public class SetupAdministrationService
{
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public SetupAdministrationService(ISetupDatabaseServiceProvider setupDatabaseServiceProvider, SettingsFileUpdater settingsFileUpdater)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<string[]> GetAdministratorsAsync(CancellationToken cancellationToken)
    {
        var userIds = await _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>().GetServerRoleMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None).ConfigureAwait(false);
        var users = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken: cancellationToken).ConfigureAwait(false);
        var usersByAuth = users.Where(u =>
            (_settingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is null or "Windows" && OperatingSystem.IsWindows()) ?
            u.UserType == "Windows" :
            u.UserType == "ManicTime"
        );
        return usersByAuth.Select(u => u.Username).ToArray();
    }
}
