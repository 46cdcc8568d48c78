using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>What the current user may do with another user.</summary>
    public enum ServerUserOperation
    {
        /// <summary>
        /// View is allowed even for a deleted user.
        /// </summary>
        View,
        Edit,
        Delete,
        ResetPassword,
        Unarchive
    }

    /// <summary>
    /// IsNewlyCreated is false unless the caller says otherwise.
    /// </summary>
    public record GetOrCreateUserResult(ServerUser ServerUser, bool IsNewlyCreated = false);

    /// <summary>The server's user management.</summary>
    public interface IUserService
    {
        Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

        /// <summary>
        /// The result is keyed by UserId, so users with the same id share one entry.
        /// </summary>
        Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

        /// <summary>Renames all but one of the non-Windows users that share a username.</summary>
        Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

        /// <summary>Sets a new password for a user who asked for a reset with the secret of that request; null when the secret does not match.</summary>
        Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

        /// <summary>Sets a new password for a user without a reset request.</summary>
        Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

        /// <summary>Marks the user as deleted and removes every reference to them.</summary>
        Task DeleteAsync(int userId, CancellationToken cancellationToken = default);

        /// <summary>Records a password reset request (its secret and date) for an active user; null for an unknown or locked user.</summary>
        Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);
    }
}
