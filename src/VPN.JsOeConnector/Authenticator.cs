/*
 * Keeps the current access token, which starts from the "oe_user" setting and is replaced by
 * tokens routed in, and exposes it and its registration state to the rest of the app. Reading
 * AccessToken raises AccessTokenRequest and then returns whatever token is held at that moment.
 * Each token change raises UserRegisteredChanged and, once the "UserProfile" getter has been used,
 * refreshes the profile client built by that getter. Refresh does not return a token; it only
 * raises RefreshAccessTokenRequest.
 */
using Dalrotia.VPN.Core;
using Dalrotia.Messaging;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.JsOeConnector
{
    [DiContainer.Export(typeof(IOAuth))]
    public class Authenticator : IOAuth
    {
        private IVpnApiClient<UserProfile> userProfile = null;
        private string token;

        public Authenticator()
        {
            // The stored user data is JSON, and only its "access_token" value is used; an empty
            // setting leaves token null.
            var userData = DiContainer.Resolve<ISettings>().Get("oe_user", "");

            if (!string.IsNullOrEmpty(userData))
            {
                var jObject = JsonConvert.DeserializeObject<JObject>(userData);
                token = jObject["access_token"].ToString();
            }

            // Subscribed before any token can arrive, so every later token change also publishes
            // the registration flag.
            this.AccessTokenChanged += (s, e) =>
            {
                this.UserRegisteredChanged?.Invoke(this, new EventArgs<string>(this.IsUserRegistered()));
            };

            // Request an access token
            this.AccessTokenRequest?.Invoke(this, EventArgs.Empty);
            // The profile client is built on first use, and then only once, so the initial refresh
            // and the change subscription are also added just once.
            DiContainer.SetGetter("UserProfile", () =>
            {
                if (userProfile == null)
                {
                    userProfile = new JsonApiClient<UserProfile>(
                        new VpnApiClient<JObject>(DiContainer.Resolve<ISettings>().Get("oe_api", "https://api.vendor.example/"),
                        "v2/me", "UserProfile"))
                    {
                        // Blocks profile requests while the held token is anonymous.
                        InputDataValidator = () => !JwtToken.IsAnonymousToken(token)
                    };

                    RefreshUserProfile(token).CatchAll();
                    AccessTokenChanged += UserProfileRefreshHandler;
                }

                return userProfile;
            });
        }

        public string AccessToken => this.RetriveToken();

        public string AccessTokenHash => this.AccessToken;

        #region Access Token

        public event EventHandler<EventArgs<string>> AccessTokenChanged;

        [Routing("userRegistered")]
        public event EventHandler<EventArgs<string>> UserRegisteredChanged;

        [Routing("userRegistered")]
        private string IsUserRegistered()
        {
            // Gives the lowercase strings "true" or "false", e.g. "false" for an anonymous token.
            return (!JwtToken.IsAnonymousToken(token)).ToString().ToLower();
        }

        [Routing("accessToken")]
        public event EventHandler AccessTokenRequest;

        [Routing("refreshAccessToken")]
        public event EventHandler RefreshAccessTokenRequest;

        [Routing("accessToken")]
        public void AccessTokenReceived(string newToken)
        {
            // An unchanged token raises nothing, so repeated deliveries cause no extra profile
            // refreshes or registration events.
            if (this.token != newToken)
            {
                this.token = newToken;
                this.AccessTokenChanged?.Invoke(this, new EventArgs<string>(this.token));
            }
        }

        private string RetriveToken()
        {
            this.AccessTokenRequest?.Invoke(this, EventArgs.Empty);
            // Callers get an empty string rather than null before any token is known.
            return this.token ?? string.Empty;
        }

        public void ApplyTokenData(string tokenData) { }

        async private Task RefreshUserProfile(string accessToken)
        {
            // Anonymous tokens never trigger a profile fetch.
            if (!JwtToken.IsAnonymousToken(accessToken))
            {
                await this.userProfile.Refresh(string.Empty, null);
            }
        }

        #endregion Access Token

        public void Clear() { }

        #region TokenRefresh

        /// <summary>
        /// The argument is ignored, and the task is already complete when returned.
        /// </summary>
        public Task Refresh(string token)
        {
            this.RefreshAccessTokenRequest?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }

        private void UserProfileRefreshHandler(object sender, EventArgs<string> e)
        {
            RefreshUserProfile(e.Value).CatchAll();
        }

        #endregion TokenRefresh
    }
}
