/*
 * Cleans up user data with two routines, each run inside a profiler scope named after its method.
 * One clears password reset secrets that are more than a day old or have no date. The other
 * removes everything tied to one user: timelines, server roles, tenant-scoped leaves and
 * notifications, team memberships, custom work time and screenshots. It then deletes the user
 * record and wipes that user's app settings.
 */
using Oblatix.ManicTime.Server.DatabaseSchema;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.RestModels;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.DataCollectors;
using Oblatix.ManicTime.Server.Leaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Leaves;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Clients;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}"))
            {
                var items = (await _userDatabase
                    .GetAsync(UserDatabaseQuery.All, cancellationToken)
                    .ConfigureAwait(false))
                    .Where(a =>
                    {
                        if (a.PasswordResetSecret != null)
                        {
                            // A reset secret with no date counts as expired and is cleared too.
                            if (!a.PasswordResetDate.HasValue)
                                return true;
                            // Age is measured against local time. A reset set 30 hours ago gives
                            // 1.25 days and is cleared; one set exactly 24 hours ago gives 1.0 and
                            // is kept.
                            var diff = DateTime.Now.Subtract(a.PasswordResetDate.Value);
                            return diff.TotalDays > 1;
                        }
                        return false;
                    });

                // The Where filter is lazy, so users are tested while this loop runs. Each
                // matching user gets its own save.
                foreach (var item in items)
                    await _userDatabase
                        .SaveAsync(item.RemoveResetPassword(), cancellationToken)
                        .ConfigureAwait(false);
            }
        }

        public async Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllUserReferences)}"))
            {
                await DeleteUserTimelinesAsync(userId, cancellationToken)
                    .ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

                // Leave, notification and leave-type deletes run inside a scope created from the
                // user id. DeleteAllForTenantAsync takes no id, so it relies on this scope to
                // choose what it removes.
                using (_tenantScopeFactory.Create(userId))
                {
                    await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);
                    await _notificationService.DeleteAllForUser(userId, cancellationToken);

                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    }
                }

                var teams = await _teamDatabase
                   .GetAllAsync(cancellationToken)
                   .ConfigureAwait(false);

                foreach (var team in teams)
                {
                    // Only teams that list the user as a member are rewritten.
                    if (team.Members.Any(a => a.UserId == userId))
                    {
                        await _teamDatabase
                            .SaveAsync(team.RemoveMember(userId), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                await RemoveUserCustomWorkTimeAsync(userId, cancellationToken)
                    .ConfigureAwait(false);

                // Screenshots are keyed by the user id's string form.
                await _screenshotsDiagnosticsService
                    .DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken)
                    .ConfigureAwait(false);

                await _userDatabase
                    .DeleteAsync(userId, cancellationToken)
                    .ConfigureAwait(false);

                // The updater covers only the "User" scope for this id. The using declaration
                // disposes it when the method ends, after the commit.
                using var appSettingsUpdater = await _globalAppSettings
                    .GetUpdaterAsync(new[] { new SettingsScope("User", userId.ToString()) }, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // These deletes are only staged on the updater. Nothing is stored until
                // CommitAsync below runs.
                foreach (var item in appSettingsUpdater.GetAllRootKeys())
                {
                    appSettingsUpdater.Delete(item);
                }

                await appSettingsUpdater
                    .CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
