/*
 * Looks up Windows accounts by security identifier or by SAM account name and returns them as
 * WindowsUser records. A WindowsUser also serves as a user source whose details are just its
 * display name. Both public lookups share one private search, which tries the domain first, then
 * the local machine, and returns the first match.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public interface IWindowsUserFinder
    {
        WindowsUser FindBySecurityId(string securityId);

        WindowsUser Find(string username);
    }

    /// <summary>A Windows account as the domain (or the machine) knows it.</summary>
    public record WindowsUser(string Username, string UserKey, string DisplayName) : IUserSource
    {
        public string UserType => Shared.Users.UserType.Windows;

        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
    }

    /// <summary>Looks Windows users up in Active Directory, or in the machine's accounts outside a domain; finds nobody off Windows.</summary>
    public class WindowsUserFinder : IWindowsUserFinder
    {
        public WindowsUser FindBySecurityId(string securityId) => Find(IdentityType.Sid, securityId);

        public WindowsUser Find(string username) => Find(IdentityType.SamAccountName, username);

        private static WindowsUser Find(IdentityType identityType, string value)
        {
            // Off Windows, or for a null or empty value, the search returns null without calling
            // the directory APIs.
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(value))
                return null;

            foreach (var contextType in new[] { ContextType.Domain, ContextType.Machine })
            {
                // An unreachable domain controller throws PrincipalServerDownException, which is
                // swallowed so that the machine context is tried next; other exceptions propagate
                // to the caller.
                try
                {
                    using var context = new PrincipalContext(contextType);
                    using var user = UserPrincipal.FindByIdentity(context, identityType, value);
                    if (user != null)
                        return new WindowsUser(user.Sid.Translate(typeof(NTAccount)).Value, user.Sid.Value, user.DisplayName ?? user.SamAccountName);
                }
                catch (PrincipalServerDownException)
                {
                }
            }

            return null;
        }
    }
}
