/*
 * Serves the admin setup API: it returns the stored deployment settings, checks a tracker client
 * account, and builds a new deployment file that is saved and also returned as a JSON download.
 * Every action first asserts that the caller may perform CreateSetup. Reads use a snapshot of the
 * global app settings, while writes go through an updater scope that must be committed. With
 * ManicTime authentication, accounts are looked up in the user database. Otherwise they are
 * Windows domain accounts checked against the domain. Callers authorized for ModifyNotAllowed get
 * Success from the account check, and their posted settings are not saved.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup {
    /// <summary>
    /// Form fields posted by the setup page and bound in Post.
    /// </summary>
    public class SetupPostViewModel {
        public string ServerUrl { get; set; }

        public string DataFolderOption { get; set; }

        public string DataFolder { get; set; }

        public string LogOnAs { get; set; }

        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
    }

    [Route("ui-api/setup")]
    public class SetupController : Controller {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase
        ) {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [Authorize, HttpGet, Route("")]
        public DeploymentFileDto Get() {
            // The check runs before any settings are read, so a rejected caller never receives
            // stored content.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // Passes true here, while CheckUser and the non-ManicTime branch of Post pass false.
            DeploymentFileHelper.PreparePasswordsIfAny(deploymentContent, true);
            return deploymentContent;
        }

        [Authorize, HttpGet, Route("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername, 
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken
        ) {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // For these callers the check reports Success without any lookup or credential test.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                return ClientValidStatus.Success;

            try {
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var appSettings = _globalAppSettings.GetSnapshot();
                if (appSettings.AuthenticationType() == "ManicTime") {
                    // The key is trimmed and lowercased, so " User1 " and "user1" find the same
                    // record.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.Trim().ToLower()), cancellationToken);
                    if (users.Length == 0)
                        return ClientValidStatus.Invalid;

                    // If users exist but every match has a LockSecret, the result is Locked. If
                    // more than one unlocked user matches, SingleOrDefault throws and the catch
                    // below reports Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    if (user == null)
                        return ClientValidStatus.Locked;
                    else
                        return ClientValidStatus.Success;
                }

                var tokens = clientUsername.Split('\\');
                if (tokens.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the admin is not entering a new password, the one already stored in the
                // deployment file is validated instead.
                if (!updateClientPassword) {
                    var deploymentFile = appSettings.GetDeploymentFile();
                    DeploymentFileHelper.PreparePasswordsIfAny(deploymentFile, false);

                    clientPassword = deploymentFile?.Server?.Password;
                }
                
                // Binds to the named domain and tests the account name and password; the context
                // is disposed when the check ends.
                using (var context = new PrincipalContext(ContextType.Domain, tokens[0])) {
                    return context.ValidateCredentials(tokens[1], clientPassword)
                        ? ClientValidStatus.Success
                        : ClientValidStatus.Invalid;
                }
            }
            catch (Exception e) {
                // Any failure, including one from the directory, is logged and reported as Invalid
                // rather than thrown to the client.
                ApplicationLog.WriteError(e);
                return ClientValidStatus.Invalid;
            }
        }
        
        [Authorize, HttpPost, Route("")]
        public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken) {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // Starts empty and only filled sections are set, so the serializer below omits
            // everything left null.
            var deploymentSettingsFile = new DeploymentFileDto();
            // A data folder is written only for the "custom" option with a non-empty path; other
            // options leave Paths unset.
            if (model.DataFolderOption == @"custom") {
                if (!string.IsNullOrEmpty(model.DataFolder)) {
                    deploymentSettingsFile.Paths = new ClientSettingsPathsDto { DataDir = model.DataFolder };
                }
            }

            var serverUrl = model.ServerUrl?.Trim();
            if (!string.IsNullOrEmpty(serverUrl)) {
                var server = new ClientSettingsServerDto { Url = model.ServerUrl.Trim() };
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime") {
                    var username = model.ClientUsername?.Trim();
                    if (!string.IsNullOrEmpty(username)) {
                        server.Username = model.ClientUsername.Trim();

                        // The unlocked user's Token becomes the AccessToken; with no such user it
                        // stays null and is left out of the download.
                        var users = await _userDatabase.GetAsync(
                            UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), 
                            CancellationToken.None
                        );
                        var user = users.SingleOrDefault(a => a.LockSecret == null);
                        server.AccessToken = user?.Token;
                    }
                }
                else {
                    var username = model.ClientUsername?.Trim();
                    if (!string.IsNullOrEmpty(username)) {
                        server.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrEmpty(server.Username)) {
                            // If UpdateClientPassword is set, the posted password is used, even
                            // when empty; otherwise the stored one is carried over.
                            if (model.UpdateClientPassword)
                                server.Password = model.ClientPassword;
                            else {
                                var clientSettingsFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                DeploymentFileHelper.PreparePasswordsIfAny(clientSettingsFile, false);
                                
                                server.Password =
                                    clientSettingsFile?.Server?.Password;
                            }
                        }
                        else
                            server.Password = null;
                    }
                }
                deploymentSettingsFile.Server = server;
            }

            // Runs on the whole assembled file after all passwords are set, just before _override
            // is fixed to "forbid".
            DeploymentFileHelper.PreparePasswordsIfAny(deploymentSettingsFile);
            deploymentSettingsFile._override = "forbid";

            // Saving needs both the using scope and CommitAsync; the file is still returned to
            // callers whose changes are not saved.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed) == false) {
                using (var appSettings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None)) {
                    appSettings.SetDeploymentContent(deploymentSettingsFile);
                    await appSettings.CommitAsync(CancellationToken.None);
                }
            }

            Response.ContentType = MediaTypes.ApplicationJson;
            // Makes browsers save the response as ManicTimeTrackerSettings.json instead of showing
            // it.
            Response.Headers.Add(@"Content-Disposition", @"attachment; filename=ManicTimeTrackerSettings.json");
            // The output is indented with camelCase property names and no null values, so only the
            // sections filled above appear.
            return Json(
                deploymentSettingsFile,
                new JsonSerializerSettings {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                }
            );
        }
    }
}
