/*
 * Exposes VPN and account actions to the page as routes, delegating to the connector and to
 * services resolved from DiContainer at call time. Connector state changes become StatusChanged,
 * which Router answers by reading Status. A new user-management token refreshes IOAuth in the
 * background.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    // The page's VPN and account routes.
    public class VpnController
    {
        private readonly IVpnConnector vpn;

        public VpnController(IVpnConnector vpn)
        {
            this.vpn = vpn;
            this.vpn.StateChanged += (sender, e) => this.StatusChanged?.Invoke(this, EventArgs.Empty);

            var userManagement = DiContainer.Resolve<IUserManagement>();
            if (userManagement != null)
            {
                // Hooked only if IUserManagement is registered when the controller is built.
                userManagement.TokenChanged += (sender, e) => DiContainer.Resolve<IOAuth>()?.Refresh(e.Value).CatchAll();
            }
        }

        [Routing("vpn/status")]
        public event EventHandler StatusChanged;

        [Routing("vpn/status")]
        public string Status => this.vpn.Status.ToString();

        [Routing("vpn/connect")]
        public Task Connect(JObject data)
        {
            var connectionSettings = new RegionConnectionSettings { Host = (string)data["host"] };
            // The device id serves as the user name and the access token as the password; data
            // without a host gives a null Host.
            return this.vpn.Connect(connectionSettings, DiContainer.Resolve<IApplicationIds>()?.DeviceId, DiContainer.Resolve<IOAuth>()?.AccessToken);
        }

        [Routing("vpn/disconnect")]
        public Task Disconnect()
        {
            return this.vpn.Disconnect();
        }

        [Routing("account/login")]
        public Task Login()
        {
            return DiContainer.Resolve<IUserManagement>().StartLogin();
        }

        [Routing("account/upgrade")]
        public Task Upgrade()
        {
            return DiContainer.Resolve<IStore>().Purchase();
        }

        [Routing("account/dashboard")]
        public Task Dashboard()
        {
            return DiContainer.Resolve<IUserManagement>().OpenDashboard();
        }

        /// <summary>
        /// A void method, so the page gets no reply.
        /// </summary>
        [Routing("account/logout")]
        public void Logout()
        {
            DiContainer.Resolve<IUserManagement>().Clear();
            DiContainer.Resolve<IOAuth>().Clear();
        }

        [Routing("account/profile")]
        public async Task<UserProfile> Profile()
        {
            // Refreshed on every call, so the page gets current data, or no reply if the request
            // fails.
            var profile = (IVpnApiClient<UserProfile>)DiContainer.Get("UserProfile");
            await profile.Refresh();
            return profile.Data;
        }
    }
}
