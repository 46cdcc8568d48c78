/*
 * Decides which operations the current user may perform on each user. The decision rests on three
 * facts fixed at construction: the server's authentication type, the current user's id, and
 * whether the user count is below the licence limit. UsersAllowedOperationsBuilder wraps one such
 * rule set and caches its answer per user id across a batch of users.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>The rules of what the current user may do with one user.</summary>
    public class UserAllowedOperationsBuilder
    {
        private readonly string _authenticationType;
        private readonly int _currentUserId;
        private readonly bool _isUserCountBelowLicenseLimit;

        public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
        {
            _authenticationType = authenticationType;
            _currentUserId = currentUserId;
            _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
        }

        public IReadOnlySet<ServerUserOperation> BuildForUser(ServerUser user)
        {
            // View is always granted, and a deleted user gets nothing more.
            var operations = new HashSet<ServerUserOperation> { ServerUserOperation.View };
            if (user.Deleted)
                return operations;

            operations.Add(ServerUserOperation.Edit);
            // Users cannot delete themselves.
            if (user.UserId != _currentUserId)
                operations.Add(ServerUserOperation.Delete);
            // A password reset needs a ManicTime user on a server that uses ManicTime
            // authentication, and the user's LockSecret must be null.
            if (user.UserType == UserType.ManicTime && _authenticationType == UserType.ManicTime && user.LockSecret == null)
                operations.Add(ServerUserOperation.ResetPassword);
            if (user.Archived && _isUserCountBelowLicenseLimit)
                operations.Add(ServerUserOperation.Unarchive);
            return operations;
        }
    }

    /// <summary>Answers for many users with one set of rules, each user once.</summary>
    public class UsersAllowedOperationsBuilder
    {
        private readonly UserAllowedOperationsBuilder _builder;
        private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _operations = new();

        public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// The cache is keyed by UserId alone, so a second user object with the same id gets the
        /// first object's answer even when its fields differ.
        /// </summary>
        public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
            => _operations.TryGetValue(user.UserId, out var operations) ? operations : _operations[user.UserId] = _builder.BuildForUser(user);
    }
}
