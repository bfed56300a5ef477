/*
 * Manages the Docker Hub login session: it exchanges a user name and password for a token, handles
 * the optional two-factor step, stores the resulting credential and publishes login state. Each
 * login attempt replaces _status. On success, FinalizeLogin registers the token with the HTTP
 * helper, fetches the user profile, optionally saves the credential and calls NotifyNewState.
 * Two-factor verification must follow a LogIn that asked for a second factor, because the code
 * request reads the temporary token left in _status. A change in the credential store re-runs the
 * login from the stored credential without writing it back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Docker.Core;
using Docker.Core.GoBackend;
using Docker.ApiServices.ClientConfig;
using Docker.ApiServices.LoginStatus;

namespace Docker.ApiServices.Registries
{
    public class DockerHub : IRegistry
    {
        public const string HubUrl = "https://hub.docker.com";
        /// <summary>
        /// Key under which the Hub credential is read, saved and removed in the credential store.
        /// </summary>
        public const string RegistryUrl = "https://index.docker.io/v1/";

        private readonly IHttpClientHelper _httpClientHelper;
        private readonly IDockerCredentialExecutableWrapper _dockerCredentialExecutableWrapper;
        private readonly IVersion _version;
        private readonly ILoginStateHandler _loginStateHandler;
        private readonly IGoBackendClient _goBackendClient;
        
        private readonly Logger _log = new Logger("DockerHub");

        /// <summary>
        /// Holds the name from the latest login attempt, replaced by the profile returned from
        /// /v2/user/ when that request yields a value.
        /// </summary>
        private HubUserInfo _userInfo = new HubUserInfo();
        /// <summary>
        /// Current login outcome. Its Token is the session token after success but the temporary
        /// two-factor token while a second factor is pending, and its Credential is what gets saved
        /// to the store.
        /// </summary>
        private RegistryStatus _status = new RegistryStatus(RegistryStatus.EType.Disconnected, "", null, "", "");

        public string UserName { get { return _userInfo.Name; } }
        /// <summary>
        /// Only a Success status counts as logged in; a pending second factor does not.
        /// </summary>
        public bool IsLoggedIn { get { return _status.Type == RegistryStatus.EType.Success; } }

        public DockerHub(
            IHttpClientHelper httpClientHelper,
            IDockerCredentialExecutableWrapper dockerCredentialExecutableWrapper,
            IVersion version,
            ILoginStateHandler loginStateHandler,
            IGoBackendClient goBackendClient)
        {
            _httpClientHelper = httpClientHelper;
            _dockerCredentialExecutableWrapper = dockerCredentialExecutableWrapper;
            _version = version;
            _loginStateHandler = loginStateHandler;
            _goBackendClient = goBackendClient;
        }

        /// <summary>
        /// A missing entry or one with an empty password resets the status to Disconnected and
        /// publishes that state; otherwise it logs in again without saving, since the credential
        /// already came from the store.
        /// </summary>
        public async Task NotifyCredstoreChangedAsync()
        {
            var cred = _dockerCredentialExecutableWrapper.GetCredentialFromStore(RegistryUrl);
            if (cred == null || cred.EmptyPassword)
            {
                _status = new RegistryStatus(RegistryStatus.EType.Disconnected, "", null, "", "");
                NotifyNewState();
            }
            else
            {
                await LogIn(cred, false);
            }
        }

        private void NotifyNewState()
        {
            // Observers and the backend are only told when the logged-in flag or the user name
            // changes; a re-login as the same user sends nothing.
            if (_loginStateHandler.State.Logged != IsLoggedIn || _loginStateHandler.State.Username != UserName)
            {
                _loginStateHandler.State = new LoginState
                {
                    Username = UserName,
                    Logged = IsLoggedIn
                };
                _goBackendClient.NewLoginInfo(new DockerHubInfo(HubUrl, UserName, _status.Token));
            }
        }

        /// <summary>
        /// Callers cannot await this; it runs the same credential-store check as
        /// NotifyCredstoreChangedAsync.
        /// </summary>
        public async void AutoLogIn()
        {
            await NotifyCredstoreChangedAsync();
        }

        public Task<RegistryStatus> LogIn(Credential encodedAuth)
        {
            return LogIn(encodedAuth, true);
        }

        /// <summary>
        /// The user name is recorded before validation, so UserName shows the attempted account
        /// even when validation fails. State is published only through FinalizeLogin, which runs on
        /// success.
        /// </summary>
        private async Task<RegistryStatus> LogIn(Credential encodedAuth, bool saveInCredsStore)
        {
            _userInfo.Name = encodedAuth.User;
            _status = await ValidateBasicCredentialsAsync(encodedAuth);
            if (!string.IsNullOrEmpty(_status.Error))
            {
                _log.Error(_status.Error);
            }
            if (_status.Type == RegistryStatus.EType.Success)
            {
                await FinalizeLogin(saveInCredsStore);
            }

            return _status;
        }

        /// <summary>
        /// Validate2FACodeAsync sends _status.Token as the two-factor token, so this only works
        /// after a LogIn that returned SecondFactorRequired. A failure replaces _status with a
        /// SecondFactorError that keeps that token and credential.
        /// </summary>
        public async Task<RegistryStatus> Verify2FACode(string code)
        {
            _status = await Validate2FACodeAsync(code);
            if (!string.IsNullOrEmpty(_status.Error))
            {
                _log.Error(_status.Error);
            }
            if (_status.Type == RegistryStatus.EType.Success)
            {
                await FinalizeLogin(true);
            }

            return _status;
        }

        /// <summary>
        /// We're having an unknown issue with 2fa codes sometimes being rejected as incorrect.
        /// This function tries once with the inputted code, then if that failed due to an incorrect code,
        /// it re-fetches the token, and tries again.
        /// </summary>
        public async Task<RegistryStatus> Verify2FACodeWithRetry(string code)
        {
            await Verify2FACode(code);
            if (_status.Type == RegistryStatus.EType.Success)
            {
                return _status;
            }
            // Kept so the first attempt's error can be restored if the retry neither succeeds nor
            // asks for a code again.
            var prevStatus = _status;
            if (_status.Type == RegistryStatus.EType.SecondFactorError && _status.Error != "Incorrect authentication credentials") // <- because we don't want to retry an account with 2fa disabled or a real code error
            {
                // A fresh login with the original credential puts a new two-factor token in
                // _status.Token before the same code is sent again.
                await LogIn(prevStatus.Credential);
                if (_status.Type == RegistryStatus.EType.SecondFactorRequired)
                {
                    await Verify2FACode(code);
                    return _status;
                }
                if (_status.Type == RegistryStatus.EType.Success)
                {
                    return _status;
                }
            }
            // Every path that reaches here, including a retry login that failed outright, reports
            // the first attempt's status instead of the retry's.
            _status = prevStatus;
            return _status;
        }

        private async Task FinalizeLogin(bool saveInCredStore)
        {
            // Registers the session token with the shared HTTP helper, as the password of a
            // credential with an empty user, before the profile request.
            _httpClientHelper.RegisterCredential(new Credential("", _status.Token));
            var getUserResult = await _httpClientHelper.GetAndReadAsync<HubUserInfo>($"{HubUrl}/v2/user/");
            // The user info is only replaced when the request returned a value, so a failed request
            // keeps the login name.
            _userInfo = getUserResult.Value ?? _userInfo;
            if (getUserResult.Error != null)
            {
                _log.Error(getUserResult.Error.Description());
            }
            if (_status.Type != RegistryStatus.EType.Success)
            {
                return;
            }
            if (saveInCredStore)
            {
                // Saves _status.Credential, whose password is the refresh token when the server
                // sent one. A later NotifyCredstoreChangedAsync then sends that value as the
                // password.
                _dockerCredentialExecutableWrapper.SetCredentialInStore(RegistryUrl, _status.Credential);
            }
            _log.Info("Login successfull");
            NotifyNewState();
        }

        public void LogOut()
        {
            // The status is cleared before the store entry is removed and state is published, so
            // IsLoggedIn is already false when observers are told.
            _status = new RegistryStatus(RegistryStatus.EType.Disconnected, "", null, "", "");
            _dockerCredentialExecutableWrapper.RemoveCredentialFromStore(RegistryUrl);
            NotifyNewState();
        }

        public string IndexURL()
        {
            // The version string is percent-escaped so that characters such as spaces or
            // ampersands cannot break the query string.
            return $"{HubUrl}/?utm_source=docker4win_{Uri.EscapeDataString(_version.Informational)}&utm_medium=account_create&utm_campaign=referral";
        }

        /// <summary>
        /// Checks run in a fixed order. A missing parsed body fails with the request error, and a
        /// two-factor token takes precedence over every other field. After that, a detail message
        /// fails, then a request error fails, and anything left succeeds. When a refresh token is
        /// present, the returned credential keeps the user and uses the refresh token as its
        /// password.
        /// </summary>
        private async Task<RegistryStatus> ValidateBasicCredentialsAsync(Credential cred)
        {
            var request = new Dictionary<string, string>
            {
                {"username", cred.User},
                {"password", cred.Password},
            };
            var getTokenResult = await _httpClientHelper.DoJsonRequestAsync<LoginResponse>($"{HubUrl}/v2/users/login?refresh_token=true", request);
            var resp = getTokenResult.Value;
            if (resp == null)
            {
                return new RegistryStatus(RegistryStatus.EType.Failure, "", null, "", getTokenResult.Error?.Description() ?? "Unknown error");
            }
            if (!string.IsNullOrEmpty(resp.Login2FAToken))
            {
                // Token carries the temporary two-factor token and Credential keeps the submitted
                // credential, so Validate2FACodeAsync and the retry can reuse them.
                return new RegistryStatus(RegistryStatus.EType.SecondFactorRequired, resp.Login2FAToken, cred, resp.Detail, "");
            }
            if (!string.IsNullOrEmpty(resp.Detail))
            {
                return new RegistryStatus(RegistryStatus.EType.Failure, "", null, "", resp.Detail);
            }
            if (getTokenResult.Error != null)
            {
                return new RegistryStatus(RegistryStatus.EType.Failure, "", null, "", getTokenResult.Error.Description());
            }
            if (!string.IsNullOrEmpty(resp.RefreshToken))
            {
                return new RegistryStatus(RegistryStatus.EType.Success, resp.Token, new Credential(cred.User, resp.RefreshToken), "", "");
            }
            return new RegistryStatus(RegistryStatus.EType.Success, resp.Token, cred, "", "");
        }

        /// <summary>
        /// Every failure keeps the pending two-factor token and credential in the returned status,
        /// so another code can be tried without logging in again. Success requires both an access
        /// token and a refresh token.
        /// </summary>
        private async Task<RegistryStatus> Validate2FACodeAsync(string code)
        {
            var data = new Dictionary<string, string> {{"code", code}, {"login_2fa_token", _status.Token}};
            var getBearerResult = await _httpClientHelper.DoJsonRequestAsync<LoginResponse>($"{HubUrl}/v2/users/2fa-login?refresh_token=true", data);
            var resp = getBearerResult.Value;

            if (resp == null)
            {
                return new RegistryStatus(RegistryStatus.EType.SecondFactorError, _status.Token, _status.Credential, code, getBearerResult.Status?.Description() ?? "Unknown error");
            }
            if (!string.IsNullOrEmpty(resp.Detail))
            {
                return new RegistryStatus(RegistryStatus.EType.SecondFactorError, _status.Token, _status.Credential, code, resp.Detail);
            }
            if (getBearerResult.Error != null)
            {
                return new RegistryStatus(RegistryStatus.EType.SecondFactorError, _status.Token, _status.Credential, code, getBearerResult.Error.Description());
            }
            if (string.IsNullOrEmpty(resp.Token))
            {
                return new RegistryStatus(RegistryStatus.EType.SecondFactorError, _status.Token, _status.Credential, code, "No token in response");
            }
            if (string.IsNullOrEmpty(resp.RefreshToken))
            {
                return new RegistryStatus(RegistryStatus.EType.SecondFactorError, _status.Token, _status.Credential, code, "No access token in response");
            }
            // The stored credential keeps the user from the password step and replaces the
            // password with the refresh token.
            return new RegistryStatus(RegistryStatus.EType.Success, resp.Token, new Credential(_status.Credential.User, resp.RefreshToken), "", "");
        }

        public string GetAuthToken()
        {
            // Returns null whenever the status is anything other than Success, including while a
            // second factor is pending.
            if (!IsLoggedIn)
            {
                return null;
            }
            return _status.Token;
        }

        /// <summary>
        /// Response body of both login endpoints; which fields are filled decides the status chosen
        /// by the two Validate methods.
        /// </summary>
        public class LoginResponse
        {
            [JsonProperty("token")]
            public string Token { get; set; }
            [JsonProperty("login_2fa_token")]
            public string Login2FAToken { get; set; }
            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }
            [JsonProperty("detail")]
            public string Detail { get; set; }
        }
    }
}
