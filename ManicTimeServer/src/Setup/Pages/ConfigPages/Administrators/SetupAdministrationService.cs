/*
 * Lists the usernames of server administrators for the setup pages. It reads the member ids of the
 * server Administrator role and loads those users. It keeps only users whose UserType matches the
 * active authentication: Windows users when the setting is missing or "Windows" and the process
 * runs on Windows, and ManicTime users otherwise.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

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
        var administratorIds = await _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>()
            .GetServerRoleMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), cancellationToken)
            .ConfigureAwait(false);
        
        var admins = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All.WithUserIds(administratorIds), cancellationToken).ConfigureAwait(false);

        // The settings snapshot is read again for each user. For example, a "Windows" setting on
        // Windows makes both clauses false, so only Windows users are kept. A null setting on
        // Linux makes the second clause true, so only ManicTime users are kept.
        var usernames = admins.Where((a)
            => _settingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is { } authenticationType and not "Windows" 
               || !OperatingSystem.IsWindows() 
                ? a.UserType == "ManicTime" 
                : a.UserType == "Windows").Select(a => a.Username);
        
        return usernames.ToArray();
    }
}
