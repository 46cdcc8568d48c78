/*
 * Makes users server administrators, in one of two ways chosen by the authentication type given to
 * the factory. The factory only binds that type to the shared services. Windows authentication on
 * Windows takes a Windows account, by default the current one, which the directory lookup must
 * find. Otherwise the username must be a bare e-mail address with a password, and the user is
 * unlocked with a new hash and two new encrypted tokens. Either way the user is found or created,
 * saved, and added to the Administrator role on the server.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.SecurityTypes;

public enum AddAdministratorResult
{
    Created,
    NotFound,
    InvalidUsername,
    InvalidPassword
}

/// <summary>Makes the security service for the server's authentication type.</summary>
internal class SecurityServiceFactory
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly PasswordHasher _passwordHasher;
    private readonly TokenGenerator _tokenGenerator;
    private readonly UserService _userService;

    public SecurityServiceFactory(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, PasswordHasher passwordHasher,
        TokenGenerator tokenGenerator, UserService userService)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _passwordHasher = passwordHasher;
        _tokenGenerator = tokenGenerator;
        _userService = userService;
    }

    public SecurityService Create(string authenticationType)
        => new(authenticationType, _userDatabase, _serverRoleDatabase, _passwordHasher, _tokenGenerator, _userService);
}

/// <summary>Adds server administrators: ManicTime users with a password, or Windows users found in Windows.</summary>
internal class SecurityService
{
    private readonly string _authenticationType;
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly PasswordHasher _passwordHasher;
    private readonly TokenGenerator _tokenGenerator;
    private readonly UserService _userService;

    public SecurityService(string authenticationType, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
        PasswordHasher passwordHasher, TokenGenerator tokenGenerator, UserService userService)
    {
        _authenticationType = authenticationType;
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _passwordHasher = passwordHasher;
        _tokenGenerator = tokenGenerator;
        _userService = userService;
    }

    /// <summary>
    /// Makes the user an administrator, creating it when it does not exist; a new user is archived when the licence's seat limit is reached.
    /// </summary>
    public async Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, CancellationToken cancellationToken)
    {
        // Trimmed first; a null username stays null.
        username = username?.Trim();
        ServerUser user;
        // The Windows type on another operating system falls through to the e-mail branch, which
        // needs a password.
        if (_authenticationType == UserType.Windows && OperatingSystem.IsWindows())
        {
            if (string.IsNullOrEmpty(username))
                username = Environment.UserDomainName + "\\" + Environment.UserName;

            var displayName = FindWindowsUser(username);
            if (displayName == null)
                return AddAdministratorResult.NotFound;

            user = await GetOrCreateAsync(UserType.Windows, username, displayName, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            if (!MailAddress.TryCreate(username, out var address) || address.Address != username)
                return AddAdministratorResult.InvalidUsername;

            if (string.IsNullOrEmpty(password))
                return AddAdministratorResult.InvalidPassword;

            // New and existing users alike pass through Unlock, with a fresh password hash and two
            // freshly generated tokens encrypted with TripleDesCipher.
            user = (await GetOrCreateAsync(UserType.ManicTime, username, username, cancellationToken).ConfigureAwait(false))
                .Unlock(_passwordHasher.HashPassword(password), TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // The saved user returned here supplies the UserId for the membership. The membership is
        // added after the save.
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        await _serverRoleDatabase.AddServerRoleMemberAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), user.UserId, cancellationToken)
            .ConfigureAwait(false);

        return AddAdministratorResult.Created;
    }

    private async Task<ServerUser> GetOrCreateAsync(string userType, string username, string displayName, CancellationToken cancellationToken)
    {
        // Found by type and key; an existing user is returned as it is, without change.
        var existing = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userType, username), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();
        if (existing != null)
            return existing;

        var user = ServerUser.CreateNew(userType, username, username, displayName);
        // When no new user may be added, the user is created archived; it still becomes an
        // administrator.
        return await _userService.CanAddNewUsersAsync(cancellationToken).ConfigureAwait(false) ? user : user.Archive();
    }

    /// <summary>The display name of the Windows user ("DOMAIN\name" or a local name); null when Windows does not know it.</summary>
    private static string FindWindowsUser(string username)
    {
        // Splits at the first backslash. "DOMAIN\name" searches the domain, unless DOMAIN equals
        // the machine name ignoring case. A bare name, or the machine's own name as prefix,
        // searches local accounts.
        var parts = username.Split('\\', 2);
        using var context = parts.Length == 2 && !parts[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? new PrincipalContext(ContextType.Domain, parts[0])
            : new PrincipalContext(ContextType.Machine);
        // The part after the backslash, or the whole name when there is none.
        using var principal = UserPrincipal.FindByIdentity(context, parts[^1]);
        // The display name when set, else the account name.
        return principal == null ? null : principal.DisplayName ?? principal.Name;
    }
}
