using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users;

public static class UserType
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
}

public enum UserRole
{
    User,
    Administrator
}

public static class UserTypeAndKey
{
    /// <summary>
    /// Only the key is lowered and the type is kept as given: ("Windows", "DOMAIN\Name") gives
    /// "Windows:domain\name". A null key gives "Windows:".
    /// </summary>
    public static string Format(string userType, string userKey) => $"{userType}:{userKey?.ToLowerInvariant()}";
}

public record UserDetails(string Name);

/// <summary>Where a user comes from: a ManicTime account or a directory account.</summary>
public interface IUserSource
{
    string Username { get; }
    string UserType { get; }
    string UserKey { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>A user of the server as stored; every change returns a changed copy.</summary>
public record ServerUser
{
    /// <summary>
    /// This is 0 until the user is saved; UserDatabase.SaveAsync takes 0 to mean a new user and
    /// hands out an id.
    /// </summary>
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    /// <summary>
    /// This mirrors DisplayName, so a copy with a new DisplayName also has the new Name.
    /// </summary>
    public string Name => DisplayName;

    /// <summary>The password hash (for a <see cref="ManicTimeUser"/> request: the password itself).</summary>
    public string Password { get; init; }

    public string Token { get; init; }
    public string CookieSecret { get; init; }

    /// <summary>Set while the user waits for activation; such a user cannot sign in.</summary>
    public string LockSecret { get; init; }

    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public UserRole Role { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so a type of "windows" is not counted as a
    /// Windows user.
    /// </summary>
    public bool IsWindowsUser => UserType == Users.UserType.Windows;

    /// <summary>
    /// UserId stays 0, the reset secret and date stay null, and Archived and Deleted stay false.
    /// Saving the result adds it as a new user.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string password = null, string token = null,
        string cookieSecret = null, string lockSecret = null, UserRole role = UserRole.User, string mailError = null)
        => new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            Role = role,
            MailError = mailError
        };

    public ServerUser Update(string username, string name, string userKey) => this with { Username = username, DisplayName = name, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// This is the same as Delete: it only sets Deleted.
    /// </summary>
    public ServerUser Deactivate() => Delete();

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// The lock is cleared on the copy that ResetPasswordHard returns. The result has the new
    /// credentials, no pending reset and no lock secret.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) => ResetPasswordHard(passwordHash, token, cookieSecret) with { LockSecret = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
        => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// This is the same as ResetPasswordHard, so it also drops any pending reset request.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) => ResetPasswordHard(passwordHash, token, cookieSecret);

    /// <summary>
    /// Any pending reset request (its secret and date) is cleared together with the new
    /// credentials.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret)
        => this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// The result is true only when the whole username is a bare address. A display-name form such
    /// as "Name &lt;address&gt;" parses, but its Address differs from the username, so it fails.
    /// The comparison is case-sensitive.
    /// </summary>
    public bool IsUsernameMail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;
}

/// <summary>A local ManicTime account; as a request it carries the plain password, token and secrets.</summary>
public record ManicTimeUser : ServerUser, IUserSource
{
    public ManicTimeUser()
    {
        // The other constructor chains here through this(), so every ManicTimeUser has the
        // ManicTime type unless an initializer sets another.
        UserType = Users.UserType.ManicTime;
    }

    public ManicTimeUser(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null,
        string lockSecret = null, string passwordResetSecret = null) : this()
    {
        // The key is the lowered username, which fits the lowering in UserTypeAndKey.Format and
        // the case-insensitive key match in UserDatabaseQuery. A null username leaves the key
        // null.
        UserKey = username?.ToLowerInvariant();
        Username = username;
        // With no display name given, the display name falls back to the username.
        DisplayName = displayName ?? username;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public bool ValidateEmail() => IsUsernameMail();

    /// <summary>
    /// No lookup happens here: the details come from DisplayName, so nothing waits on the timeout
    /// or the token.
    /// </summary>
    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}
