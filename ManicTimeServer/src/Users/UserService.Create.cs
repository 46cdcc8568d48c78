/*
 * User-lifecycle operations on UserService. Permission checks and user creation both ask
 * CanAddNewUsersAsync whether the user limit still has room. Creation saves a new user archived
 * when the limit is reached. Deactivation finds a user by type and key and saves a deactivated
 * copy. An email change saves an updated copy with new encrypted tokens. All reads and writes go
 * through _userDatabase, and each change saves a new user value returned by the ServerUser
 * methods.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Controllers.JsonRest;
using Oblatix.ManicTime.Server.DatabaseMigration;
using Oblatix.ManicTime.Server.Email;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Sessions;
using Oblatix.ManicTime.Server.TeamServerLicensing;
using Oblatix.ManicTime.Server.TimeTracking;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TagCategories;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

using System.Reactive.Linq;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Builds the full allowed-operation set for the target user from the authentication type, the
    /// acting user's id and the limit state, then tests membership, so the limit query runs on
    /// every call.
    /// </summary>
    public async Task<bool> CheckOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var isBelowLimit = await CanAddNewUsersAsync(cancellationToken).ConfigureAwait(false);

        var allowedOperationsBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, isBelowLimit));

        return allowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var profilerScope = Profiler.Task("UserService.CreateUserAsync");
        
        // The cast throws InvalidCastException for any other IUserSource implementation.
        var manicTimeUser = (ManicTimeUser)user;

        // Rejects a missing lock secret, a missing username or an email that fails ValidateEmail
        // before anything is encrypted or saved.
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) || !manicTimeUser.ValidateEmail())
            throw new ArgumentException("CreateUser arguments are invalid or missing.");

        // Only the encrypted lock secret is passed to ServerUser.CreateNew.
        var encryptedLockSecret = TripleDesCipher.Encrypt(manicTimeUser.LockSecret);

        var isBelowLimit = await CanAddNewUsersAsync(cancellationToken).ConfigureAwait(false);

        var serverUser = ServerUser.CreateNew(
            "ManicTime", 
            manicTimeUser.UserKey, 
            manicTimeUser.Username, 
            manicTimeUser.DisplayName, 
            null,
            null,
            null,
            encryptedLockSecret,
            UserRole.User, 
            null);

        // Over the limit the user is still created, but saved archived instead of being rejected.
        if (!isBelowLimit)
            serverUser = serverUser.Archive();

        return await _userDatabase
            .SaveAsync(serverUser, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ServerUser> DeactivateExistingUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var existingServerUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one user shares the same type and key.
        var existingServerUser = existingServerUsers.SingleOrDefault();
        if (existingServerUser == null)
            return null!;

        var deactivated = existingServerUser.Deactivate();
        return await _userDatabase
            .SaveAsync(deactivated, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
            throw new NotFoundException($"User with id {userId} could not be found.");

        // Only users of type "ManicTime" can change email here; other types are reported as not
        // found.
        if (user.UserType != "ManicTime")
            throw new UserNotFoundException();

        // The email is passed as both the first and third Update arguments. Two separately
        // generated tokens are encrypted for ResetPasswordHard, and the save uses
        // CancellationToken.None, ignoring the caller's token.
        await _userDatabase.SaveAsync(user.Update(email, user.Name, email).ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate())), CancellationToken.None);
        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", user.UserId, user.UserKey, user.Username);
    }
}
