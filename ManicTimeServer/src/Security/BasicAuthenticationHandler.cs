/*
 * Authenticates requests from an HTTP Basic Authorization header against the ManicTime users in
 * the user database. The header is decoded into username and password, the user is looked up by
 * type and key, and the password is checked with PasswordHasher. On success, the user's server
 * roles become role claims and the user object goes into HttpContext.Items, where
 * HttpContextUserAccessor reads it. Challenges add a WWW-Authenticate header asking for Basic
 * credentials in UTF-8.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Signs in ManicTime users with HTTP Basic credentials. Unknown, deleted, archived or locked users and wrong passwords are refused.
/// </summary>
public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Basic";

    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly PasswordHasher _passwordHasher;

    public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, PasswordHasher passwordHasher)
        : base(options, logger, encoder)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _passwordHasher = passwordHasher;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // No header, another scheme or an empty parameter gives NoResult, not Fail, so other
        // schemes or anonymous endpoints still apply.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            return AuthenticateResult.NoResult();

        string username, password;
        try
        {
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            if (credentials.Length != 2)
                return AuthenticateResult.Fail("Invalid credentials.");
            (username, password) = (credentials[0], credentials[1]);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid credentials.");
        }

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTime, username), Context.RequestAborted).ConfigureAwait(false))
            .SingleOrDefault();
        // Every refusal uses the same message, so the response does not show which check failed.
        if (user == null || user.Deleted || user.Archived || user.LockSecret != null || !_passwordHasher.VerifyPassword(user.Password, password))
            return AuthenticateResult.Fail("Invalid username or password.");

        // Only memberships on ResourceKey.Server for roles in ServerRole.All become claims; roles
        // on other resources are ignored.
        var roles = await _serverRoleDatabase.GetUserServerRolesAsync(user.UserId, Context.RequestAborted).ConfigureAwait(false);
        var claims = new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
                new Claim(ClaimTypes.Name, user.Username)
            }
            .Concat(ServerRole.All
                .Where(role => roles.Contains(new ResourceRoleKey(ResourceKey.Server, role.ServerRoleId)))
                .Select(role => new Claim(ClaimTypes.Role, role.Name)));

        // Stored under UserItemKey, where HttpContextUserAccessor.User finds it later in the same
        // request.
        Context.Items[HttpContextUserAccessor.UserItemKey] = user;
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"ManicTime Server\", charset=\"UTF-8\"";
        return base.HandleChallengeAsync(properties);
    }
}
