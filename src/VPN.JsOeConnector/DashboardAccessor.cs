/*
 * Opens the web dashboard already logged in by putting the current access token and a short
 * language code into the login URL. The token and sign-in members return empty or completed
 * results and do nothing else.
 */
using Dalrotia.VPN.Core;
using Dalrotia.Messaging;
using System;
using System.Threading.Tasks;

using static Dalrotia.VPN.Core.VpnSettings;

namespace Dalrotia.VPN.JsOeConnector
{
    [DiContainer.Export(typeof(IUserManagement))]
    public class DashboardAccessor : IUserManagement
    {
        public string Token { get { return string.Empty; } }

        public event EventHandler<EventArgs<string>> TokenChanged;

        public void Clear()
        {
        }

        public Task OpenDashboard()
        {
            var accessToken = DiContainer.Resolve<IOAuth>().AccessToken;

            if (!string.IsNullOrEmpty(accessToken))
            {
                string lang = DiContainer.Resolve<IProductSettings>()?.ProductLanguage;
                // Falls back to "en" when no product settings or language are available.
                lang = lang ?? "en";

                // Locale codes are cut to their first two letters, e.g. "en-US" becomes "en",
                // while "en" or "de" stay as they are.
                if (lang.Length > 4)
                {
                    lang = lang.Substring(0, 2);
                }

                string uri = OeApiUrl.Replace("api.", "") + string.Format("{0}/auth/login/jwt/{1}", lang, accessToken);
                DiContainer.Resolve<IWebViewer>()?.Show(uri);
            }

            return Task.FromResult(true);
        }

        public Task StartLogin()
        {
            // Does not require any operations
            return Task.FromResult(true);
        }

        public Task StartUpgrade()
        {
            // Does not require any operations
            return Task.FromResult(true);
        }
    }
}
