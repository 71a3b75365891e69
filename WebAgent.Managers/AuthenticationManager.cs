/*
 * Runs the agent's OAuth 2.0 token lifecycle. It trades an authorization code for access and
 * refresh tokens, stores the refresh token through the credential provider, and later uses that
 * refresh token to get new access tokens. The access token is held only in memory, while the
 * refresh token is reloaded from the credential store each time it is needed, so IsAuthenticated
 * tracks whether a non-empty refresh token is stored. VerifyAsync pings the server while an access
 * token is held and otherwise requests a refresh; its callbacks retry after delays from the shared
 * reconnect timeout and log out on 401. Refresh and RefreshTaskAsync first revoke any current
 * access token, then post the stored refresh token and pass the reply to HandleRefreshResponse.
 */
namespace WebAgent.Managers
{
    using System;
    using System.Net;
    using System.Collections.Specialized;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using log4net;
    using Settings;

    /// <summary>
    /// AuthenticationManager class
    /// </summary>
    /// <seealso cref="WebAgent.Managers.IAuthenticationManager" />
    public class AuthenticationManager : IAuthenticationManager
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticationManager));

        /// <summary>
        /// The client identifier
        /// </summary>
        private const string ClientId = "YOUR_CLIENT_ID";

        /// <summary>
        /// The settings
        /// </summary>
        private readonly ISettingsProvider _settings;
        /// <summary>
        /// The credentials
        /// </summary>
        private readonly ICredentialProvider _credentials;
        /// <summary>
        /// The client
        /// </summary>
        private readonly IRestClient _client;
        /// <summary>
        /// The addresses
        /// </summary>
        private readonly IAddressProvider _addresses;

        /// <summary>
        /// The is authenticated
        /// </summary>
        private bool _isAuthenticated;
        /// <summary>
        /// The refresh token hash
        /// </summary>
        private string _refreshTokenHash;

        /// <summary>
        /// The reconnect timeout
        /// </summary>
        private readonly Timeout _reconnectTimeout = new Timeout();

        /// <summary>
        /// Occurs when [authentication changed].
        /// </summary>
        public event EventHandler AuthenticationChanged;
        /// <summary>
        /// Occurs when [error].
        /// </summary>
        public event EventHandler Error;
        /// <summary>
        /// Occurs when [token refreshed].
        /// </summary>
        public event EventHandler TokenRefreshed;

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <value>
        /// The access token.
        /// </value>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Gets the refresh token hash.
        /// </summary>
        /// <value>
        /// The refresh token hash.
        /// </value>
        public string RefreshTokenHash
        {
            get
            {
                // Computes the hash lazily and caches it in the field, so the credential store is
                // read and hashed only on the first access after the cache is cleared.
                if (string.IsNullOrEmpty(this._refreshTokenHash))
                {
                    using (var sha512 = SHA512.Create())
                    {
                        // The SecureString is turned into a plain string here because the hash has
                        // to run over its UTF-8 bytes.
                        var refreshToken = SecureStringHelper.CreateString(this.GetRefreshToken());
                        var hash = sha512.ComputeHash(Encoding.UTF8.GetBytes(refreshToken));
                        StringBuilder sb = new StringBuilder();

                        foreach (var t in hash)
                        {
                            // The "x2" format writes each byte as two lowercase hex digits, so
                            // byte 10 becomes "0a" and the 64-byte SHA-512 digest becomes a
                            // 128-character string.
                            sb.Append(t.ToString("x2"));
                        }

                        // This cached value lasts until Authorize saves a new refresh token or
                        // Logout removes it, since both set the field back to null.
                        this._refreshTokenHash = sb.ToString();
                    }
                }

                return this._refreshTokenHash;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is authenticated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is authenticated; otherwise, <c>false</c>.
        /// </value>
        public bool IsAuthenticated
        {
            get { return this._isAuthenticated; }
            private set
            {
                // AuthenticationChanged is raised only on a real transition, so setting true while
                // already true, as every successful Authorize does, notifies no one.
                if (value != this._isAuthenticated)
                {
                    Log.DebugFormat("IsAuthenticated changed to {0}", value);
                    this._isAuthenticated = value;
                    this.RaiseEvent(this.AuthenticationChanged);
                }
            }
        }

        /// <summary>
        /// Gets the refresh URI.
        /// </summary>
        /// <value>
        /// The refresh URI.
        /// </value>
        private Uri RefreshUri => this._addresses.GetServerUri("/api/token");

        /// <summary>
        /// Gets the ping URI.
        /// </summary>
        /// <value>
        /// The ping URI.
        /// </value>
        private Uri PingUri => this._addresses.GetServerUri("/swCloudAgent/do/ping");

        /// <summary>
        /// Gets the revoke URI.
        /// </summary>
        /// <value>
        /// The revoke URI.
        /// </value>
        private Uri RevokeUri => this._addresses.GetServerUri("/api/revoke");

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationManager" /> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="credentials">The credentials.</param>
        /// <param name="restClient">The rest client.</param>
        /// <param name="addresses">The addresses.</param>
        public AuthenticationManager(ISettingsProvider settings, ICredentialProvider credentials,
            IRestClient restClient, IAddressProvider addresses)
        {
            this._settings = settings;
            this._credentials = credentials;
            this._client = restClient;
            this._addresses = addresses;

            this.AccessToken = null;
            // The starting state comes only from whether a non-empty refresh token is already
            // stored, and no network call is made. An empty or missing token leaves the value
            // false.
            using (var refreshToken = this.GetRefreshToken())
            {
                this.IsAuthenticated = refreshToken != null && refreshToken.Length > 0;
            }
        }

        /// <summary>
        /// Authorizes the specified token.
        /// </summary>
        /// <param name="token">The token.</param>
        public async Task Authorize(string token)
        {
            // Builds the form body for the authorization-code grant, which is posted to the same
            // token endpoint that refreshes use.
            var content = new NameValueCollection();
            content.Add("grant_type", "authorization_code");
            content.Add("code", token);
            content.Add("client_id", ClientId);
            content.Add("client_secret", "YOUR_CLIENT_SECRET");
            content.Add("redirect_uri", "/api/code.html");
            content.Add("sware_deviceid", this._settings.DeviceId.ToString());

            try
            {
                Log.DebugFormat("Authorizing token at {0}", this.RefreshUri);
                Log.Debug(content["sware_deviceid"]);
                var response = await this._client.PostRequestTaskAsync(this.RefreshUri, content);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // This deserializes directly instead of through DeserializeResponse, so
                    // malformed JSON throws and reaches the catch below, which raises Error.
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(response.Data);

                    this.AccessToken = tokenResponse.AccessToken;

                    // The refresh token is stored as the password with an empty username, and the
                    // credential object is disposed once Save returns.
                    using (var credentials = new Credential { Username = string.Empty, Password = SecureStringHelper.CreateSecureString(tokenResponse.RefreshToken) })
                    {
                        this._credentials.Save(credentials);
                        // Clears the cached hash so that the next read of RefreshTokenHash hashes
                        // the newly saved token.
                        this._refreshTokenHash = null;
                    }

                    // This is set only after the token is saved, so AuthenticationChanged handlers
                    // can already load the new refresh token.
                    this.IsAuthenticated = true;
                    this.RaiseEvent(this.TokenRefreshed);
                }
                else
                {
                    Log.WarnFormat("Authorization failed: {0}", response.StatusCode);
                    this.RaiseEvent(this.Error);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including network failures, is reported through Error and not
                // rethrown, so the returned task still completes normally.
                Log.Warn("Exception refreshing token", ex);
                this.RaiseEvent(this.Error);
            }
        }

        /// <summary>
        /// Logouts this instance.
        /// </summary>
        public void Logout()
        {
            this._credentials.Remove();
            this._refreshTokenHash = null;
            // Invalidate has to run before anything else clears AccessToken, because it revokes
            // only a token that is still held.
            this.Invalidate();
            this.IsAuthenticated = false;
        }

        /// <summary>
        /// Verifies the asynchronous.
        /// </summary>
        public void VerifyAsync()
        {
            // This method does not block: replies arrive in OnPingCompleted or OnRefreshCompleted,
            // which may call it again after a delay.
            Log.Debug("Verifying access token");
            if (this.AccessToken != null)
            {
                Log.Debug("Pinging server");
                this._client.RequestAsync(this.PingUri, this.OnPingCompleted);
            }
            else
            {
                var parameters = this.GetRefreshParameters();
                // With no stored refresh token nothing is sent and no retry is scheduled, so
                // verification waits until a later call, for example after Authorize.
                if (parameters == null)
                {
                    Log.Info("Not authorized yet, wait");
                    return;
                }

                var url = this.RefreshUri;
                Log.DebugFormat("Refreshing token at {0}", url);
                this._client.PostRequestAsync(url, parameters, this.OnRefreshCompleted);
            }
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            Log.Debug("Synchronously refreshing access token");
            // Revoking the current access token first means the old token is discarded even if the
            // refresh then fails, which leaves AccessToken null.
            this.Invalidate();
            var parameters = this.GetRefreshParameters();
            if (parameters == null)
            {
                Log.Info("Not authorized yet, wait");
                return;
            }

            var url = this.RefreshUri;
            Log.DebugFormat("Refreshing token at {0}", url);
            // Blocks until the server replies. Unlike VerifyAsync, this path neither retries nor
            // resets the reconnect timeout.
            var response = this._client.PostRequest(url, parameters);
            this.HandleRefreshResponse(response);
        }

        /// <summary>
        /// Refreshes the task asynchronous.
        /// </summary>
        public async Task RefreshTaskAsync()
        {
            Log.Debug("Refreshing access token task async");
            this.Invalidate();
            var parameters = this.GetRefreshParameters();
            if (parameters == null)
            {
                Log.Info("Not authorized yet, wait");
                return;
            }

            var url = this.RefreshUri;
            Log.DebugFormat("Refreshing token at {0}", url);
            var response = await this._client.PostRequestTaskAsync(url, parameters);
            this.HandleRefreshResponse(response);
        }

        /// <summary>
        /// Handles the refresh response.
        /// </summary>
        /// <param name="response">The response.</param>
        private void HandleRefreshResponse(RestResponse response)
        {
            // A 401 means the refresh token itself was rejected, so the manager logs out. Any
            // other non-OK status raises Error and keeps the stored token.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.InfoFormat("HTTP error refreshing token: {0}", response.StatusCode);

                // 401 - Unauthorized (can't refresh token, log out the plugin)
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    this.Logout();
                }
                else
                {
                    this.RaiseEvent(this.Error);
                }
            }
            else if (!string.IsNullOrEmpty(response.Data))
            {
                // An OK reply with an empty body falls through both branches and raises no event
                // at all.
                var tokenResponse = DeserializeResponse(response.Data);

                if (tokenResponse != null)
                {
                    this.AccessToken = tokenResponse.AccessToken;
                    this.RaiseEvent(this.TokenRefreshed);
                }
                else
                {
                    this.RaiseEvent(this.Error);
                }
            }
        }

        /// <summary>
        /// Invalidates this instance.
        /// </summary>
        public void Invalidate()
        {
            // Does nothing when no access token is held, which makes repeated calls harmless.
            if (this.AccessToken != null)
            {
                Log.Debug("Invalidating access token");

                var parameters = new NameValueCollection
                {
                    { "token", this.AccessToken },
                    { "token_type_hint", "access_token" }
                };

                // The revocation is posted synchronously and its response is never inspected, so
                // the token is cleared locally even if the server refuses the revocation.
                this._client.PostRequest(this.RevokeUri, parameters, this.AccessToken);
                this.AccessToken = null;
            }
        }

        /// <summary>
        /// Gets the refresh parameters.
        /// </summary>
        /// <returns>Url parameters to request a refresh</returns>
        private NameValueCollection GetRefreshParameters()
        {
            NameValueCollection parameters;

            // The SecureString copy is disposed at the end of this block, but the collection keeps
            // a plain-string copy of the token for the request.
            using (var refreshToken = this.GetRefreshToken())
            {
                if (refreshToken == null || refreshToken.Length <= 0)
                {
                    // Callers read a null return as "not authorized yet" and send nothing.
                    return null;
                }

                parameters = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", SecureStringHelper.CreateString(refreshToken) },
                    { "client_id", ClientId }
                };
            }

            return parameters;
        }

        /// <summary>
        /// Gets the refresh token.
        /// </summary>
        /// <returns>The refresh token</returns>
        private SecureString GetRefreshToken()
        {
            SecureString refreshToken = null;

            // The loaded credential is disposed on leaving this block, which is why the password
            // is copied, and the caller owns and must dispose the returned copy.
            using (var credentials = this._credentials.Load())
            {
                if (credentials != null)
                {
                    refreshToken = credentials.Password.Copy();
                }
            }

            // Returns null when the provider has no stored credential.
            return refreshToken;
        }

        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="handler">The handler.</param>
        private void RaiseEvent(EventHandler handler)
        {
            // The null check covers events that have no subscribers. Handlers run synchronously on
            // the calling thread, so a throwing handler propagates to the method that raised the
            // event.
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called when [ping completed].
        /// </summary>
        /// <param name="response">The response.</param>
        private async void OnPingCompleted(RestResponse response)
        {
            // On failure this waits for the next reconnect delay and calls VerifyAsync again.
            // Since AccessToken is still set, that pings again, so the loop continues until a ping
            // succeeds.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.InfoFormat("Error pinging server: {0}", response.StatusCode);
                await Task.Delay(this._reconnectTimeout.GetNext());
                this.VerifyAsync();
            }
            else
            {
                // A successful ping reuses TokenRefreshed even though no new token was issued.
                this.RaiseEvent(this.TokenRefreshed);
            }
        }

        /// <summary>
        /// Called when [refresh completed].
        /// </summary>
        /// <param name="response">The response.</param>
        private async void OnRefreshCompleted(RestResponse response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // 401 - Unauthorized (can't refresh token, log out the plugin)
                Log.InfoFormat("HTTP error refreshing token: {0}", response.StatusCode);
                // Only 401 stops the retry loop, by logging out. Every other error status waits
                // for the next reconnect delay and then verifies again.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    this.Logout();
                }
                else
                {
                    await Task.Delay(this._reconnectTimeout.GetNext());
                    this.VerifyAsync();
                }
            }
            else
            {
                Log.Debug("Token refreshed");
                var tokenResponse = DeserializeResponse(response.Data);

                if (tokenResponse != null)
                {
                    this.AccessToken = tokenResponse.AccessToken;
                    // Resetting here means the next failure sequence starts again from the first
                    // reconnect delay.
                    this._reconnectTimeout.Reset();
                    this.RaiseEvent(this.TokenRefreshed);
                }
                else
                {
                    this.RaiseEvent(this.Error);
                }

                // This covers both unparseable replies and replies without an access_token. For
                // example, a body of "{}" yields a non-null TokenResponse with a null AccessToken,
                // so TokenRefreshed is raised and then a retry is scheduled anyway.
                if (string.IsNullOrEmpty(this.AccessToken))
                {
                    Log.Debug("Token refresh failed.");
                    await Task.Delay(this._reconnectTimeout.GetNext());
                    this.VerifyAsync();
                }
            }
        }

        /// <summary>
        /// Deserializes the response.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <returns></returns>
        private static TokenResponse DeserializeResponse(string json)
        {
            // Returns null on any parse failure. A body of the JSON literal null also deserializes
            // to null, and callers treat either case as an error.
            TokenResponse result = null;

            try
            {
                result = JsonConvert.DeserializeObject<TokenResponse>(json);
            }
            catch (JsonReaderException ex)
            {
                Log.Error("Bad JSON from token response", ex);
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error parsing token response", ex);
            }

            return result;
        }
    }
}
