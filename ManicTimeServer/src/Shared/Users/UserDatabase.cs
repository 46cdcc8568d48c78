using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Which users to read: by default all users but those marked as deleted.</summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// All holds the defaults: archived users are included and deleted ones are not. It is shared,
    /// and the With methods return copies, so it is never changed.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public int[] UserIds { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// A null UserIds puts no limit on ids, while an empty array matches nobody. UserKey is only
    /// checked when UserType is set: the type must match exactly and the key ignores case.
    /// </summary>
    public bool Matches(ServerUser user)
        => (IncludeArchived || !user.Archived)
           && (IncludeMarkedAsDeleted || !user.Deleted)
           && (UserIds == null || UserIds.Contains(user.UserId))
           && (UserType == null || (user.UserType == UserType && string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase)));
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>Adds the user (handing out its id) or replaces the stored one; returns the stored user.</summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>Removes the user's record.</summary>
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

public class UserDatabase : IUserDatabase
{
    private readonly JsonStore<ServerUser> _store = new("Users");

    /// <summary>
    /// The whole store is read and then filtered in memory.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
        => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
        => _store.UpdateAsync(document =>
        {
            var index = document.Items.FindIndex(a => a.UserId == user.UserId);
            // An id of 0 gets a new id. A nonzero id that is not stored is added under that same
            // id.
            if (user.UserId == 0 || index < 0)
            {
                user = user with { UserId = user.UserId == 0 ? document.NewId() : user.UserId };
                document.Items.Add(user);
            }
            else
                document.Items[index] = user;
            return user;
        }, cancellationToken);

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(document => { document.Items.RemoveAll(a => a.UserId == userId); }, cancellationToken);
}
