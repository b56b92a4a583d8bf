/*
 * Serves the admin setup API that reads, checks and writes the client deployment settings kept in
 * the global app settings. Each action first asserts the CreateSetup operation through the
 * authorizer. Get returns the stored deployment content after passing it through
 * FixOldDeployedFile. CheckUser validates a client account against the user database when
 * authentication is "ManicTime", and against a Windows domain otherwise. Post builds a new
 * deployment file from the form, stores it in global scope unless the caller is authorized for
 * ModifyNotAllowed, and returns it as a downloadable JSON file. When the caller does not ask to
 * update the password, CheckUser and Post reuse the password already stored in the deployment
 * content.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup {
    [Route("ui-api/setup")]
    public class SetupController : Controller {
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(
            IAuthorizer authorizer,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase) {

            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(CancellationToken cancellationToken) {
            await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var content = GlobalAppSettingsExtensions.GetDeploymentContent(this._globalAppSettings.GetSnapshot());

            DeploymentFileHelper.FixOldDeployedFile(content, true);

            return content;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken) {
            await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            // Callers authorized for ModifyNotAllowed get Success without any check, which matches
            // Post, where the same callers never persist anything.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
                return ClientValidStatus.Success;

            try {
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var snapshot = _globalAppSettings.GetSnapshot();

                if (GlobalAppSettingsExtensions.AuthenticationType(snapshot) == "ManicTime") {
                    // The query key is the lowercased name, so "Alice" is looked up as "alice".
                    var qUsername = clientUsername.ToLower();

                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", qUsername), cancellationToken);

                    if (users.Length == 0)
                        return ClientValidStatus.Invalid;

                    // Users were found but none is unlocked, so the result is Locked. More than
                    // one unlocked match makes SingleOrDefault throw, and the catch below turns
                    // that into Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);

                    return user == null ? ClientValidStatus.Locked : ClientValidStatus.Success;
                }

                var split = clientUsername.Split('\\');

                if (split.Length != 2)
                    return ClientValidStatus.Invalid;

                // Without a password update, the password stored in the current deployment content
                // is validated instead of the submitted one.
                if (!updateClientPassword) {
                    var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentContent(snapshot);

                    DeploymentFileHelper.FixOldDeployedFile(deploymentFile, false);

                    clientPassword = deploymentFile?.Server?.Password;
                }

                // The first part names the domain to contact, and the second part is the account
                // name that is validated.
                using (var pc = new PrincipalContext(ContextType.Domain, split[0])) {
                    return pc.ValidateCredentials(split[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
                }
            }
            catch (Exception ex) {
                // Any failure, such as an unreachable domain, is logged and reported as Invalid
                // instead of failing the request.
                ApplicationLog.WriteError(ex);

                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken) {
            await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            var deploymentFileModel = new DeploymentFileDto();

            // The data folder is written only for the "custom" option with a non-empty folder.
            // Otherwise Paths stays unset and is left out of the JSON.
            if (model.DataFolderOption == "custom") {
                if (!string.IsNullOrEmpty(model.DataFolder))
                    deploymentFileModel.Paths = new ClientSettingsPathsDto { DataDir = model.DataFolder };
            }

            // A blank or whitespace-only URL leaves out the whole Server section, including
            // username, token and password.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim())) {
                var serverSettings = new ClientSettingsServerDto();

                serverSettings.Url = model.ServerUrl.Trim();

                if (GlobalAppSettingsExtensions.AuthenticationType(this._globalAppSettings.GetSnapshot()) == "ManicTime") {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
                        serverSettings.Username = model.ClientUsername.Trim();

                        var qUsername = model.ClientUsername.ToLower();

                        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", qUsername), CancellationToken.None);

                        // The access token comes from the single unlocked user with that key. If
                        // there is none, the token is null and is omitted from the output.
                        var user = users.SingleOrDefault(a => a.LockSecret == null);

                        serverSettings.AccessToken = user != null ? user.Token : null;
                    }
                }
                else if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
                    serverSettings.Username = model.ClientUsername.Trim();

                    if (!string.IsNullOrEmpty(serverSettings.Username)) {
                        if (model.UpdateClientPassword) {
                            serverSettings.Password = model.ClientPassword;
                        }
                        else {
                            var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentContent(this._globalAppSettings.GetSnapshot());

                            DeploymentFileHelper.FixOldDeployedFile(deploymentFile, false);

                            serverSettings.Password = deploymentFile?.Server?.Password;
                        }
                    }
                    else {
                        serverSettings.Password = null;
                    }
                }

                deploymentFileModel.Server = serverSettings;
            }

            // SerializeNew runs before _override is set, so that call sees the model without it.
            DeploymentFileHelper.SerializeNew(deploymentFileModel);

            deploymentFileModel._override = "forbid";

            // The generated file is still returned to callers authorized for ModifyNotAllowed, but
            // it is not saved.
            if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken)) {
                using (var updater = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync()) {
                    GlobalAppSettingsExtensions.SetDeploymentContent(updater, deploymentFileModel);

                    await updater.CommitAsync();
                }
            }

            this.Response.ContentType = MediaTypes.ApplicationJson;

            // Makes the browser download the response as a file with this name.
            this.Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            // Output is indented and camelCased, and null values are ignored, so unset sections
            // such as Paths or Server do not appear.
            return this.Json(deploymentFileModel, new JsonSerializerSettings {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
    }
}
