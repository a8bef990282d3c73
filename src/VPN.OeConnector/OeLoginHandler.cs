/*
 * Signs a user in through a messenger connection and a web viewer, and keeps the resulting token
 * in settings under "oe_token". Without a stored token, StartLicensingFlow requests an adlu link,
 * shows it, and polls in the background until the messenger returns a token. With a token, it logs
 * in and shows a one-time otlu link instead. TokenChanged is raised whenever the token is set or
 * cleared. The constructor also registers a lazily built "UserProfile" client with the container.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using Dalrotia.Messaging;
using Serilog;

namespace Dalrotia.VPN.OeConnector
{
    /// <summary>
    ///     Login ..
    /// </summary>
    [DiContainer.Export(typeof(IUserManagement))]
    public class OeLoginHandler : IUserManagement
    {
        private readonly ISettings settings;
        /// <summary>
        /// Closed after a token is received or an otlu is generated, so each flow reopens it
        /// through its first call.
        /// </summary>
        private IOeMessenger oeMessenger;
        private readonly IWebViewer webViewer;
        private IVpnApiClient<UserProfile> userProfile;


        private uint waitForLoginStart;
        /// <summary>
        /// Holds the latest adlu payload; its "token", "pollTimeout" and "pollInterval" drive the
        /// polling loop and may be replaced while it runs.
        /// </summary>
        private JObject loginAdlu;

        public OeLoginHandler() : this(new OeMessenger()) { }


        public OeLoginHandler(IOeMessenger oeMessenger)
            : this(DiContainer.Resolve<ISettings>(), oeMessenger, DiContainer.Resolve<IWebViewer>())
        {
        }


        public OeLoginHandler(ISettings settings, IOeMessenger oeMessenger, IWebViewer webViewer)
        {
            this.settings = settings;
            this.oeMessenger = oeMessenger;
            this.webViewer = webViewer;
            // An empty stored token sends StartLicensingFlow down the adlu and polling path.
            Token = this.settings.Get("oe_token", "");

            // The profile client is built on the first get, so settings and the license are
            // resolved then rather than at construction.
            DiContainer.SetGetter("UserProfile", () =>
            {
                if (userProfile == null)
                {
                    userProfile =
                        new JsonApiClient<UserProfile>(new VpnApiClient<JObject>(settings.Get("oe_api", "https://api.portal.example/"), "v2/me",
                            "UserProfile"))
                        {
                            // Profile requests are only allowed while the OAuth access token is
                            // not anonymous.
                            InputDataValidator = () => !JwtToken.IsAnonymousToken(DiContainer.Resolve<IOAuth>()?.AccessToken)
                        };

                    var license = DiContainer.Resolve<Dalrotia.VPN.Core.License>();
                    if (license != null)
                    {
                        // A license change reloads the profile so it reflects the new entitlement.
                        license.LicenseChanged += (s, e) => { userProfile.Refresh(); };
                    }
                }

                return userProfile;
            });
        }


        public string Token { get; private set; }

        public event EventHandler<EventArgs<string>> TokenChanged;


        public async Task StartLogin()
        {
            await StartLicensingFlow("login");
        }


        public async Task StartUpgrade()
        {
            await StartLicensingFlow("upgrade");
        }


        public async Task StartLicensingFlow(string flow)
        {
            var url = string.Empty;

            OeMessage message;
            if (string.IsNullOrEmpty(Token))
            {
                message = await oeMessenger.SyncStatus();
                if (message.IsOkResponse())
                {
                    message = await oeMessenger.RequestGenerateAdlu(flow);
                    url = message.Payload["adlu"].ToString();
#pragma warning disable 4014
                    // Started without awaiting, so the adlu page opens at once while polling for
                    // the token goes on in the background.
                    StartWaitForLogin(message.Payload).CatchAll();
#pragma warning restore 4014
                }
            }
            else
            {
                message = await oeMessenger.LoginWithToken(Token);
                if (message.IsOkResponse())
                {
                    message = await oeMessenger.RequestGenerateOtlu(flow);
                    url = message.Payload["otlu"].ToString();
                    oeMessenger.Close();
                }
            }

            // The url stays empty when any response was not a success, so nothing is shown.
            if (!string.IsNullOrEmpty(url))
            {
                webViewer.Show(url);
            }
        }


        public async Task OpenDashboard()
        {
            var accessToken = DiContainer.Resolve<IOAuth>()?.AccessToken;
            // The JWT route is used only when there is no stored token but an access token exists;
            // otherwise the messenger is tried even with an empty token.
            if (string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(accessToken))
            {
                var url = settings.Get("oe_api", "https://api.portal.example/");
                url = url.Replace("/api.", "/");
                url += DiContainer.Resolve<IProductSettings>()?.ProductLanguage;
                var otlu = $"{url}/auth/login/jwt/{accessToken}";
                webViewer.Show(otlu);
            }
            else
            {
                var login = await oeMessenger.LoginWithToken(Token);
                if (login.IsOkResponse())
                {
                    var otlu = await oeMessenger.RequestGenerateOtlu("tour-2");

                    oeMessenger.Close();

                    if (otlu.IsOkResponse())
                    {
#pragma warning disable 4014
                        webViewer.Show(otlu.Payload["otlu"].ToString());
#pragma warning restore 4014
                    }
                }
            }
        }


        private async Task StartWaitForLogin(JObject adlu)
        {
            await Task.Run(async () =>
            {
                var previousStart = waitForLoginStart;
                waitForLoginStart = (uint)Environment.TickCount;
                loginAdlu = adlu;

                /// Quick and dirty, sparing the use of an extra thread and cancellation token to abort polling.
                if (previousStart > 0)
                {
                    // A later call only resets the start time and swaps the adlu, so the loop
                    // already running keeps polling with the new values and a fresh deadline.
                    return;
                }

                // Unsigned subtraction keeps elapsed time right across TickCount wraparound; a
                // pollTimeout of 60 allows 60000 ms.
                while ((uint)Environment.TickCount - waitForLoginStart < (uint)loginAdlu["pollTimeout"] * 1000)
                {
                    var response = await oeMessenger.PollForToken(loginAdlu["token"].ToString());
                    if (response.IsOkResponse())
                    {
                        // The token is persisted and announced before the messenger is closed.
                        Token = response.Payload["t"].ToString();
                        settings.Set("oe_token", Token);
                        TokenChanged?.Invoke(this, new EventArgs<string>(Token));
                        Log.Debug("LoginHandler - user logged in.");
                        oeMessenger.Close();
                        waitForLoginStart = 0;
                        return;
                    }

                    // A pollInterval of 5 waits 5000 ms between polls.
                    await Task.Delay((int)loginAdlu["pollInterval"] * 1000);
                }

                // Resetting to zero lets the next StartWaitForLogin begin a new loop instead of
                // returning early.
                waitForLoginStart = 0;
                Log.Debug("LoginHandler - timeout while waiting for login ...");
            });
        }
        
        public void Clear()
        {
            // The empty token is persisted and announced, so the next flow uses the adlu path
            // again.
            Token = string.Empty;
            settings.Set("oe_token", Token);
            TokenChanged?.Invoke(this, new EventArgs<string>(Token));
        }
    }
}
