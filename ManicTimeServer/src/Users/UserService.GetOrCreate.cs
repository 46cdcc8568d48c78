/*
 * Looks up server users by user type and key, creates them when missing, and computes which
 * operations each user may perform. GetOrCreateUserAsync does its lookup, creation and username
 * sync inside a lock keyed on the formatted type and key. GetOrCreateUsersAsync calls it once per
 * source, in sequence. The result of CanAddNewUsersAsync feeds both the allowed-operations builder
 * and the choice to save a new user archived.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // This is evaluated once per call and shared by every user passed to the builder, not
        // checked per user.
        var userCountOk = await CanAddNewUsersAsync(cancellationToken).ConfigureAwait(false);
        var allowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, userCountOk));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => allowedOperationsBuilder.GetAllowedOperations(a));
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(GetAsync));

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var results = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // Returns null when no user matches and throws if more than one does.
        return results.SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));

        // The read and any save below run while this lock is held, so the existence check and the
        // create stay in one held section for a given type and key.
        using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
        {
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var results = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            var existingUser = results.SingleOrDefault();
            if (existingUser == null)
            {
                // Only a source whose runtime type is exactly ManicTimeUser is rejected;
                // subclasses and other source types fall through to creation.
                if (userSource.GetType() == typeof(ManicTimeUser))
                {
                    throw new UserNotFoundException();
                }

                using (Profiler.Task("CreateUser"))
                {
                    var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
                    existingUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "", null, null, null);
                    
                    // When this check fails, the user is still saved, but archived, and the result
                    // still reports IsNewlyCreated as true.
                    var userCountOk = await CanAddNewUsersAsync(cancellationToken).ConfigureAwait(false);
                    
                    if (!userCountOk)
                    {
                        existingUser = existingUser.Archive();
                    }
                    
                    existingUser = await _userDatabase.SaveAsync(existingUser, cancellationToken).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(existingUser, IsNewlyCreated: true);
            }

            // A null source username counts as empty, so a stored empty username with a null
            // source triggers no save. Name and key are kept as stored.
            if (existingUser.Username != (userSource.Username ?? ""))
            {
                existingUser = await _userDatabase.SaveAsync(existingUser.Update(userSource.Username ?? "", existingUser.Name, existingUser.UserKey), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(existingUser, IsNewlyCreated: false);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUsersAsync));

        var serverUsers = new List<ServerUser>();
        // Sources are handled one at a time in order; an exception stops the loop, and users
        // already saved stay saved.
        foreach (var userSource in userSources)
        {
            var getOrCreateResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            serverUsers.Add(getOrCreateResult.ServerUser);
        }

        return serverUsers.ToArray();
    }
}
