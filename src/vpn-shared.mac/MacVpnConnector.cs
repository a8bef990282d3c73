/*
 * Drives the system IKEv2 VPN configuration held by NEVpnManager.SharedManager and reports its
 * state. The constructor subscribes to status notifications and starts loading preferences.
 * Connect stores the credentials, then creates or updates the saved profile, then starts the
 * tunnel. Creating a profile first makes sure a generic-password keychain item exists and reads it
 * back as the shared-secret reference. Each status notification maps NEVpnStatus onto Status and
 * raises StateChanged.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Foundation;
using NetworkExtension;
using Security;

namespace Dalrotia.VPN.Shared.OSX
{
    public class MacVpnConnector : IVpnConnector
    {
        public MacVpnConnector()
        {
            // Every status notification goes to OnVpnConnectionChange, including ones caused by
            // other code changing the same shared manager.
            NEVpnConnection.Notifications.ObserveStatusDidChange(OnVpnConnectionChange);
            // The load is started without waiting and its callback ignores the error;
            // SetupVpnProfileAsync loads again before it reads the configuration.
            NEVpnManager.SharedManager.LoadFromPreferences((error) =>
            {
            });
        }

        public event EventHandler<EventArgs> StateChanged;

        public async Task Connect(RegionConnectionSettings connectionSettings, string user, string password)
        {
            // These fields must be set before the profile is built or updated, because both
            // CreateProtocolConfiguration and UpdateProfileAsync build LocalIdentifier from them.
            this.user = user;
            this.password = password;
            await SetupVpnProfileAsync(connectionSettings);
            await StartVpnConnection();
        }

        private static async Task StartVpnConnection()
        {
            NSError error;
            var result = NEVpnManager.SharedManager.Connection.StartVpnTunnel(out error);

            // After a failed first start the preferences are loaded and saved again, then the
            // start is retried once; a second failure throws with the NSError code.
            if (result == false)
            {
                await NEVpnManager.SharedManager.LoadFromPreferencesAsync();

                await NEVpnManager.SharedManager.SaveToPreferencesAsync();

                NSError startError;
                result = NEVpnManager.SharedManager.Connection.StartVpnTunnel(out startError);
                if (result == false)
                    throw new Exception(string.Format("Failed to start Vpn Tunnel. NSError: {0}", startError.Code));
            }
        }

        private async Task SetupVpnProfileAsync(RegionConnectionSettings connectionSettings)
        {
            await NEVpnManager.SharedManager.LoadFromPreferencesAsync();

            // A disabled manager is treated as having no usable profile and a new one is created;
            // otherwise the existing one is updated.
            if (NEVpnManager.SharedManager.Enabled == false)
                await CreateProfileAsync(connectionSettings);
            else
            {
                try
                {
                    await UpdateProfileAsync(connectionSettings);
                }
                catch (Exception)
                {
                    await NEVpnManager.SharedManager.RemoveFromPreferencesAsync();
                    await CreateProfileAsync(connectionSettings);
                }
            }
        }

        private NEVpnProtocolIke2 CreateProtocolConfiguration(RegionConnectionSettings connectionSettings)
        {
            //Setup the key chain entry
            SetupKeyChain();

            //Get back the shared secret object
            var sharedSecret = GetSharedSecret();

            //Setup vpn protocol
            var protocol = new NEVpnProtocolIke2();
            protocol.ServerAddress = connectionSettings.Host;
            // This holds the persistent keychain reference returned by GetSharedSecret, not the
            // secret bytes themselves.
            protocol.SharedSecretReference = sharedSecret;
            protocol.RemoteIdentifier = "gateway.example";
            // Credentials are packed into the identifier as user, colon, password, then "@" and
            // the remote identifier host; for user "u1" and password "p1" it starts "u1:p1@".
            protocol.LocalIdentifier = string.Format("{0}:{1}@gateway.example", user, password);
            protocol.AuthenticationMethod = NEVpnIkeAuthenticationMethod.SharedSecret;
            // The tunnel stays up while the machine sleeps.
            protocol.DisconnectOnSleep = false;
            return protocol;
        }

        private async Task CreateProfileAsync(RegionConnectionSettings connectionSettings)
        {
            var protocolConfiguration = CreateProtocolConfiguration(connectionSettings);

            NEVpnManager.SharedManager.ProtocolConfiguration = protocolConfiguration;
            // Enabling the profile also steers later calls to SetupVpnProfileAsync onto the update
            // path.
            NEVpnManager.SharedManager.Enabled = true;

            await NEVpnManager.SharedManager.SaveToPreferencesAsync();
        }

        private async Task UpdateProfileAsync(RegionConnectionSettings connectionSettings)
        {
            // The as-cast yields null when the saved protocol is not IKEv2; the next line then
            // throws, which SetupVpnProfileAsync catches to recreate the profile.
            var protocolConfiguration = NEVpnManager.SharedManager.ProtocolConfiguration as NEVpnProtocolIke2;
            
            protocolConfiguration.LocalIdentifier = string.Format("{0}:{1}@gateway.example", user, password);
            protocolConfiguration.ServerAddress = connectionSettings.Host;
            
            await NEVpnManager.SharedManager.SaveToPreferencesAsync();
        }


        private NSData GetSharedSecret()
        {
            SecStatusCode res;
            var record = CreateSecRecord();
            // Passing true asks for a persistent reference to the item, which is the form
            // SharedSecretReference takes.
            var keyChainRecord = SecKeyChain.QueryAsData(record, true, out res);
            if (res != SecStatusCode.Success)
            {
                throw new Exception(string.Format("Failed to get shared secret. Error: {0}", res.ToString()));
            }
            return keyChainRecord;
        }

        private void SetupKeyChain()
        {
            var record = CreateSecRecord();
            NSData keyChainRecord = NSData.FromString("SHARED_SECRET_PLACEHOLDER");

            //Create new keychain with your secret
            record.ValueData = keyChainRecord;
            var err = SecKeyChain.Add(record);

            // DuplicateItem is accepted so repeated connects reuse the stored item; an existing
            // item keeps its old value.
            if (err != SecStatusCode.Success && err != SecStatusCode.DuplicateItem)
            {
                throw new Exception(string.Format("Failed to setup KeyChain. Error: {0}", err.ToString()));
            }
        }

        /// <summary>
        /// The same service and generic attributes are used to add and to query, so GetSharedSecret
        /// finds the item SetupKeyChain added.
        /// </summary>
        private SecRecord CreateSecRecord()
        {
            var name = "Dalrotia Phantom VPN";

            var record = new SecRecord(SecKind.GenericPassword)
            {
                Generic = NSData.FromString(name),
                ValueData = NSData.FromString(name),
                Service = name,
                Accessible = SecAccessible.AlwaysThisDeviceOnly
            };

            return record;
        }
        
        public Task Disconnect()
        {
            // The task completes once StopVpnTunnel returns, not when the tunnel is down; the
            // final state arrives later through the status notification.
            return Task.Run(() =>
            {
                NEVpnManager.SharedManager.Connection.StopVpnTunnel();
            });
        }
        private void OnVpnConnectionChange(object sender, NSNotificationEventArgs eventArgs)
        {
            // The status is read from the shared manager rather than from the notification
            // arguments.
            var status = NEVpnManager.SharedManager.Connection.Status;

            // Statuses not listed here leave Status unchanged, yet StateChanged is still raised.
            switch (status)
            {
                case NEVpnStatus.Connected:
                    Status = VpnStatus.Connected;
                    break;
                case NEVpnStatus.Disconnected:
                    Status = VpnStatus.Disconnected;
                    break;
                case NEVpnStatus.Connecting:
                    Status = VpnStatus.Connecting;
                    break;
                case NEVpnStatus.Disconnecting:
                    Status = VpnStatus.Disconnecting;
                    break;
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

       
        /// <summary>
        /// Reads Disconnected until the first status notification arrives.
        /// </summary>
        public VpnStatus Status
        {
            get;
            private set;
        } = VpnStatus.Disconnected;

        /// <summary>
        /// Set only by Connect and read whenever the profile is built or updated.
        /// </summary>
        string user;
        string password;
    }
}
