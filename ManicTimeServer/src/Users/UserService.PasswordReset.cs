/*
 * Renames duplicate non-Windows usernames and resets user passwords, each routine loading users
 * from the user database, deriving updated records and saving them back. Both reset routines hash
 * the new password and encrypt the token and cookie secret with TripleDesCipher before saving. The
 * plain reset also requires the caller's reset secret to match the stored, encrypted one, while
 * the hard reset skips that check.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		async Task IUserService.RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.RenameDuplicateUsernames", null);

			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

			var duplicateCandidates = allUsers.Where(x => !x.IsWindowsUser);

			// Grouping ignores case, so "Anna" and "anna" fall into one group, and only groups
			// with more than one user go on to be renamed.
			var duplicateUsers = duplicateCandidates
				.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(x => x.Key, x => x.ToArray())
				.Where(kv => kv.Value.Count(x => x.IsWindowsUser == false) > 1);

			foreach (var kv in duplicateUsers)
			{
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
					? _windowsUserFinder.Find(kv.Key)
					: null;

				// kv.Value[0] is the first user of the group in the order GetAllUsersAsync
				// returned them, and it keeps its name when no other user is chosen.
				var activeUser = windowsUser != null
					? kv.Value.SingleOrDefault(x => x.IsWindowsUser) ?? kv.Value[0]
					: kv.Value[0];

				int duplicateId = 0;

				foreach (var user in kv.Value.Where(x => x != activeUser))
				{
					// Each other user in the group gets a suffix. For example, with "bob", "Bob"
					// and "BOB" and "bob" kept, "Bob" becomes "Bob_old" and "BOB" becomes
					// "BOB_old1".
					var newName = user.Username + "_old" + (duplicateId == 0 ? "" : duplicateId.ToString());

					await _userDatabase.SaveAsync(user.Update(newName, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);

					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newName}.");

					duplicateId++;
				}
			}
		}

		async Task<ServerUser> IUserService.ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.ResetPasswordAsync", null);

			// All four values must be non-empty, otherwise an ArgumentException is thrown before
			// the database is queried.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password)
				|| string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPassword arguments are missing.");
			}

			var response = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var serverUser = response.SingleOrDefault()!;

			// Check if PasswordResetSecret is equals a user's PasswordResetSecret.
			if (serverUser == null || serverUser.PasswordResetSecret == null || TripleDesCipher.Decrypt(serverUser.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
			{
				// A missing user, a user with no stored secret, or a secret that does not match
				// yields null rather than an exception.
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

			// Only encrypted forms of the token and cookie secret are passed to the saved record.
			var secret = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var identSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

			var newServerUser = serverUser.ResetPassword(passwordHash, secret, identSecret);

			// Returns the record that the database saved.
			return await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
		}

		async Task<ServerUser> IUserService.ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.ResetPasswordHardAsync", null);

			// No reset secret is needed here, so any existing user of the given type and key gets
			// new credentials.
			if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPasswordHard arguments are missing.");
			}

			var response = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var serverUser = response.SingleOrDefault()!;

			if (serverUser == null)
			{
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

			var secret = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var identSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

			var newServerUser = serverUser.ResetPasswordHard(passwordHash, secret, identSecret);

			return await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
