using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Autofac.Features.Indexed;
using Oblatix.ManicTime.Server.Db;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Timelines;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            await using var uow = _uowFactory.CreateUnitOfWork();

            var passwordResetTime = _databaseCalendarService.GetUtcNow(uow);

            await uow.Users.NullRemainingTokensAdnSetPasswordResetAsync(new ManicTimeUser { UserId = manicTimeUser.UserId, MustResetPassword =  true, LastPasswordResetTime = passwordResetTime }, cancellationToken);

            var user = await uow.Users.GetUserByUserIdOrNullAsync(manicTimeUser.UserId, cancellationToken);
            
            await _loginRepository.ClearFailedLoginCountAsync(user.Username, GetLockSecret(user), cancellationToken);

            return user;
        }
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var uow = _uowFactory.CreateUnitOfWork();

            var toBeUpdated = await uow.Users.GetUserByUserIdOrNullAsync(userId, cancellationToken);
            var other = (await uow.Users.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(x => !x.Deleted && x.UserType == UserType.Email) 
                .Where(_ => _.Username.ToUpperInvariant() == email.ToUpperInvariant() && _.UserId != userId).FirstOrDefault();
            
            if (other is null && toBeUpdated is not null && toBeUpdated.UserId == userId )
            {
                await uow.Users.UpdateUserEmail(userId, email, cancellationToken);
            }

        }
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            await using var unitOfWork = _uowFactory.CreateUnitOfWork();
            await unitOfWork.Users.RemoveAllExpiredPasswordResetsAsync(cancellationToken);
        }
        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            await using var unitOfWork = _uowFactory.CreateUnitOfWork();
            await unitOfWork.Users.SetMailErrorAsync(userId, mailError, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            _logger.LogDebug("Starting search in AD user for '{user}'.", user.Username);
            try
            {
                var userInfo = await _authentication.GetUserInfoFromActiveDirectoryAsync(user, cancellationToken);
                if (userInfo is null)
                {
                    _logger.LogDebug("No result returned from AD for user '{user}'.", user.Username);
                    return;
                }

                await using var uow = _uowFactory.CreateUnitOfWork();
                await uow.Users.UpdateUserInfoAsync(ManicTimeUser.Update(user, userInfo), cancellationToken);
                _logger.LogDebug("Finished update user info from AD for '{user}'.", user.Username);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while updating user info for user '{user}'.", user.Username);
            }
        }
        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            await using var unitOfWork = _uowFactory.CreateUnitOfWork();
            await unitOfWork.Users.RemoveAllUserTokensAsync(userId, cancellationToken);
            await unitOfWork.Users.RemoveAllUserActivateTokensAsync(userId, cancellationToken);
            await unitOfWork.Users.RemoveAllExpiredPasswordResetsForUserAsync(userId, cancellationToken);
        }
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var customWorkTimes = await _customWorkTimeSettingsService.GetAllAsync(cancellationToken);
            var customWorkTimesToDelete = customWorkTimes.Where(x => x.OwnerId == userId);

            foreach (var customWorkTime in customWorkTimesToDelete)
            {
                await _customWorkTimeSettingsService.DeleteAsync(customWorkTime.OwnerId, cancellationToken);
            }
        }
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var guids = await GetTimelineGuidsForUserAsync(userId, cancellationToken);
            
            await _timelineReferencesService.DeleteAsync(guids[0], cancellationToken);
            await _timelineReferencesService.DeleteAsync(guids[1], cancellationToken);
            await _timelineReferencesService.DeleteAsync(guids[2], cancellationToken);
            await _timelineReferencesService.DeleteAsync(guids[3], cancellationToken);
            await _settingService.DeleteByIdAsync(guids[0].ToString(), cancellationToken);
            await _settingService.DeleteByIdAsync(guids[1].ToString(), cancellationToken);
            await _settingService.DeleteByIdAsync(guids[2].ToString(), cancellationToken);
            await _settingService.DeleteByIdAsync(guids[3].ToString(), cancellationToken);
            
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken);
            var userTimelines = timelines.Where(x => x.OwnerId == userId);

            foreach (var userTimeline in userTimelines)
            {
                await _settingService.DeleteByIdAsync(userTimeline.UploadToken.ToString(), cancellationToken);
                await _timelineService.DeleteTimelineAsync(userTimeline.TimelineKey, "DeleteUser", null, cancellationToken);
            }
        }

        public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            await using var unitOfWork = _uowFactory.CreateUnitOfWork();
         
            await unitOfWork.Users.DeleteAsync(serverUser.UserId, cancellationToken);

            var teamMembers = await unitOfWork.Teams.GetMemberByUserIdAsync(serverUser.UserId, cancellationToken);

            foreach (var teamMember in teamMembers.Where(x => x.UserId == serverUser.UserId)){
                    await unitOfWork.Teams.RemoveFromTeamsAsync(serverUser.UserId, teamMember.TeamId, cancellationToken);
                }
       
            serverUser.Deleted=true;

            await _timelineReferencesService.RemoveItemsForUserIdAsync(serverUser.UserId, cancellationToken);

            return serverUser;
        }
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            var users = await _serverManager.GetAllUsersAsync(cancellationToken);

            return users.Count(x => !x.Deleted) < _licenseRepository.GetUserLimit();
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            var currentUser = await _userManager.GetUserOrNullAsync(currentUserId, cancellationToken);
            var isAdmin = IsTeamLeader(currentUser!);

            var usersOperatinBuilder = new UsersAllowedOperationsBuilder(currentUser!, isAdmin);

            return users.ToDictionary(user => user.UserId, user => usersOperatinBuilder.GetAllowedOperations(user));
        }

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            var operations = await GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken);
            return operations[user.UserId].Contains(serverUserOperation);
        }
    }
}
