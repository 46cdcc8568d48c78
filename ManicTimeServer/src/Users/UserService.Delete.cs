/*
 * Handles user deletion and password-reset requests as part of UserService. DeleteAsync looks a
 * user up by id, saves the deleted form of that user, and then removes the user's references. The
 * private helpers remove the user's custom work-time entries from the global app settings and
 * delete the timelines the user owns. ForgetPasswordAsync checks that a reset secret and date were
 * supplied, then stores the encrypted secret with the date on the matching user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Entities;
using Oblatix.ManicTime.Server.Queries;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reports;
using Oblatix.ManicTime.Shared.Rules;
using Oblatix.ManicTime.Shared.Security.Authentication;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Server.Users
{
	/// <inheritdoc cref="IUserService"/>
	public partial class UserService : IUserService
	{
		/// <inheritdoc cref="IUserService.DeleteAsync"/>
		public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
		{
			using var profiler = Profiler.Task("UserService.Delete");
			// SingleOrDefault throws if the query returns more than one user.
			var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			// Missing or already-deleted users return quietly, so repeated calls do nothing.
			if (user is null || user.Deleted)
				return;

			// The deleted state is saved before references are removed; if that later step fails,
			// the user stays marked deleted.
			await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

			await RemoveAllUserReferences(userId, cancellationToken).ConfigureAwait(false);
		}

		private async Task RemoveUserCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
		{
			// OpenIdConnect with multitenancy enabled uses the default updater; every other setup
			// edits the global scope.
			var globalAppSettings = _globalAppSettings.GetSnapshot();

			//remove all user custom work time references
			using var updater = globalAppSettings.AuthenticationType() == "OpenIdConnect" && globalAppSettings.Get<bool>("multitenancy.enabled")
				? await _globalAppSettings.GetUpdaterAsync()
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
			var customWorkTime = updater.GetWorkTimeCustomWorkTime();
			var userWorkTimes = customWorkTime.Where(a => a.UserDbId == userId).ToArray();
			// Settings are committed only when the user had entries, so nothing is written
			// otherwise.
			if (userWorkTimes.Any())
			{
				customWorkTime.RemoveRange(userWorkTimes);
				updater.SetWorkTimeCustomWorkTime(customWorkTime);
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			//remove all user timelines
			var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

			// Each timeline owned by this user is deleted one at a time.
			var timelines = allTimelines.Where(a => a.OwnerId == userId);
			foreach (var timeline in timelines)
				await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
		}

		/// <inheritdoc cref="IUserService.ForgetPasswordAsync"/>
		public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
		{
			using var profiler = Profiler.Task("UserService.ForgetPasswordAsync");

			// Missing reset data throws before any database lookup.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate is null)
				throw new ArgumentException("ForgetPassword arguments are missing.");

			var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			// Unknown users and users with a lock secret get null, and nothing is saved.
			if (user is null || !string.IsNullOrEmpty(user.LockSecret))
				return null;

			// Only the encrypted form of the reset secret is passed on to be saved.
			var forgetPasswordUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
			return await _userDatabase.SaveAsync(forgetPasswordUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
