/*
 * Keeps role memberships as a flat list of ServerRoleMember records in the JSON store
 * "ServerRoles". A membership ties a user id to a role on a resource. ServerRole.All holds one
 * role, Administrator, and ResourceKey.Server, with an empty id, stands for the server itself.
 * Reads load the whole list and filter it; changes go through the store's UpdateAsync. Keys are
 * records, so they compare by value.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(int ServerRoleId, string Name)
{
    public static ServerRole Administrator { get; } = new(1, "Administrator");

    public static ServerRole[] All { get; } = { Administrator };
}

/// <summary>What a role is granted on: the server itself or one of its resources.</summary>
public record ResourceKey(string ResourceType, string ResourceId)
{
    public static ResourceKey Server { get; } = new("Server", "");
}

public record ResourceRoleKey(ResourceKey ResourceKey, int ServerRoleId);

public record ServerRoleMember(ResourceRoleKey Key, int UserId);

public class ServerRoleDatabase
{
    private readonly JsonStore<ServerRoleMember> _store = new("ServerRoles");

    public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey key, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.Key == key).Select(a => a.UserId).ToArray();

    public async Task<ResourceRoleKey[]> GetUserServerRolesAsync(int userId, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.UserId == userId).Select(a => a.Key).ToArray();

    public Task AddServerRoleMemberAsync(ResourceRoleKey key, int userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(document =>
        {
            var member = new ServerRoleMember(key, userId);
            // Records compare by value, so adding the same membership twice leaves one entry.
            if (!document.Items.Contains(member))
                document.Items.Add(member);
        }, cancellationToken);

    /// <summary>
    /// Removes the user's memberships on every resource, not only the server.
    /// </summary>
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(document => { document.Items.RemoveAll(a => a.UserId == userId); }, cancellationToken);
}
