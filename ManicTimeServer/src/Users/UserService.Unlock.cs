/*
 * Manages ManicTime user accounts: records a mail error on a user that still holds a lock secret,
 * unlocks a user whose lock secret matches, and refreshes usernames and display names from Active
 * Directory. Each operation loads the user through _userDatabase, checks it, builds an updated
 * copy through the user's own methods and saves that copy back. The bulk name refresh calls the
 * single-user refresh for each user in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.SetMailErrorAsync");
            // SingleOrDefault yields null when no user has this id, and the next check turns that
            // into an ArgumentException.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null)
            {
                throw new ArgumentException($"User with id {userId} could not be found.");
            }

            if (user.UserType != "ManicTime")
            {
                throw new InvalidOperationException("Invalid user type");
            }

            // A mail error is stored only while a lock secret is present, so a null or empty
            // secret is rejected.
            if (string.IsNullOrEmpty(user.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }

            user = user.SetMailError(mailError);
            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UnlockUserAsync");

            // The direct cast throws InvalidCastException if the source is any other IUserSource
            // type.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || 
                string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }
           
            var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), 
                    cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            
            // The stored lock secret is encrypted, so it is decrypted before being compared with
            // the plain secret supplied. A missing user, a missing stored secret or a mismatch all
            // return null instead of throwing.
            if (existingUser?.LockSecret == null || TripleDesCipher.Decrypt(existingUser.LockSecret) != manicTimeUser.LockSecret)
            {
                return null;
            }

            // Unlock receives only the password hash and the encrypted token and cookie secret,
            // never the plain values.
            var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

            var unlockedUser = existingUser.Unlock(hashedPassword, token, cookieSecret);
            return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
        }
        
        public async Task UpdateNameFromActiveDirectoryAsync(Oblatix.ManicTime.Shared.Users.ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

            var globalSettings = _globalAppSettings.GetSnapshot();

            // The lookup runs only under Windows authentication. Otherwise aduser stays null and
            // the method returns without saving.
            var aduser = globalSettings.AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

            if (aduser == null)
            {
                return;
            }

            var displayName = (await aduser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken))?.Name;
            // Saving is skipped when the username matches and the display name is either unchanged
            // or unavailable. For example, with the same username and a null details result, the
            // method returns early and the stored display name is kept.
            if ((displayName == null || user.DisplayName == displayName) && user.Username == aduser.Username)
            {
                return;
            }

            await _userDatabase.SaveAsync(
                user.Update(aduser.Username, displayName ?? user.DisplayName, user.UserKey),
                cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<Oblatix.ManicTime.Shared.Users.ServerUser> users, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            // Users are refreshed one after another, so an exception from one user stops the rest.
            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
