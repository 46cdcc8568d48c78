/*
 * Holds the server's authorization and credential helpers. An AuthorizationToken answers whether
 * an Operation is allowed. ModifyNotAllowed follows the demo setting, read on each question; every
 * other operation follows the Administrator role. HttpContextUserAccessor builds that token from
 * the current request's principal and gives the ServerUser that sign-in stored in
 * HttpContext.Items. PasswordHasher wraps the ASP.NET Core Identity hasher, and TokenGenerator
 * makes random hex tokens.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    ViewTimelines,
    EditTimelines,
    EditSettings,
    CreateSetup,

    /// <summary>Granted only in demo mode: the settings may be looked at but not changed.</summary>
    ModifyNotAllowed
}

/// <summary>What the signed-in user may do: administrators everything, ModifyNotAllowed only in demo mode (asked only for that operation).</summary>
public class AuthorizationToken
{
    private readonly bool _isAdministrator;
    private readonly Func<bool> _demoEnabled;

    public AuthorizationToken(bool isAdministrator, Func<bool> demoEnabled)
    {
        _isAdministrator = isAdministrator;
        _demoEnabled = demoEnabled;
    }

    /// <summary>
    /// Example: an administrator asking ModifyNotAllowed outside demo mode gets false.
    /// </summary>
    public bool IsAuthorized(Operation operation) => operation == Operation.ModifyNotAllowed ? _demoEnabled() : _isAdministrator;

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new SecurityException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

/// <summary>The user and roles that the sign-in put on the current request.</summary>
public class HttpContextUserAccessor : IUserAccessor, IAuthorizationTokenAccessor
{
    public const string UserItemKey = "ManicTime.ServerUser";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public HttpContextUserAccessor(IHttpContextAccessor httpContextAccessor, GlobalAppSettings globalAppSettings)
    {
        _httpContextAccessor = httpContextAccessor;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Null outside a request, or when no sign-in stored a user.
    /// </summary>
    public ServerUser User => _httpContextAccessor.HttpContext?.Items[UserItemKey] as ServerUser;

    /// <summary>
    /// A new token on each read. Without a current request, the user is not an administrator.
    /// </summary>
    public AuthorizationToken Token => new(
        _httpContextAccessor.HttpContext?.User.IsInRole(ServerRole.Administrator.Name) == true,
        () => _globalAppSettings.GetSnapshot().DemoEnabled());
}

public class PasswordHasher
{
    private readonly PasswordHasher<ServerUser> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    /// <summary>
    /// An empty stored hash or a null password is refused before hashing. Any result but Failed,
    /// including SuccessRehashNeeded, counts as a match.
    /// </summary>
    public bool VerifyPassword(string passwordHash, string password)
        => !string.IsNullOrEmpty(passwordHash) && password != null
           && _hasher.VerifyHashedPassword(null, passwordHash, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give 64 uppercase hexadecimal characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
