/*
 * Checks seat capacity, locks existing users and clears references of deleted users, each starting
 * from a tailored user-database query. Locking saves a modified copy of the record and returns
 * what the save gives back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<bool> CanAddNewUsersAsync(CancellationToken cancellationToken)
	{
		var license = _licenseReader.ResolveLicense();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with
		{
			IncludeArchived = false
		}, cancellationToken).ConfigureAwait(false);
		// Archived users don't count; without a license the limit is 1, so one active user already
		// blocks adding another.
		return users.Length < (license?.Terms.SeatLimit ?? 1);
	}

	public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var task = Profiler.Task(nameof(UserService) + "." + nameof(LockUserAsync));

		// The cast throws if the source is not a ManicTimeUser.
		var logonUser = (ManicTimeUser)user;
		if (string.IsNullOrEmpty(logonUser.LockSecret))
		{
			throw new ArgumentException("LockUser arguments are missing.");
		}

		var dbUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(logonUser.UserType, logonUser.UserKey), cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws when the type and key match more than one user.
		var dbUser = dbUsers.SingleOrDefault();
		if (dbUser == null)
		{
			return null;
		}

		var userWithLock = dbUser.Lock(TripleDesCipher.Encrypt(logonUser.LockSecret));
		return await _userDatabase.SaveAsync(userWithLock, cancellationToken).ConfigureAwait(false);
	}

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		using var task = Profiler.Task(nameof(UserService) + ".RemoveAllDeletedUserReferences");

		var dbUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with
		{
			IncludeMarkedAsDeleted = true
		}, cancellationToken).ConfigureAwait(false);
		// Deleted users are processed one at a time, awaiting each removal before the next.
		foreach (var user in dbUsers.Where(a => a.Deleted))
		{
			await RemoveAllUserReferences(user.UserId, cancellationToken);
		}
	}
}
