// Stand-in for macOS NetworkExtension: the VPN preferences in memory. StartVpnTunnel fails with an NSError unless
// an enabled configuration with a server address was saved; a tunnel goes Connecting then (a moment later) Connected, and
// StopVpnTunnel Disconnecting then Disconnected, each posted to the status observers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation;

namespace NetworkExtension
{
    public enum NEVpnStatus
    {
        Invalid,
        Disconnected,
        Connecting,
        Connected,
        Reasserting,
        Disconnecting
    }

    public enum NEVpnIkeAuthenticationMethod
    {
        None,
        Certificate,
        SharedSecret
    }

    public class NEVpnProtocol : NSObject
    {
        public string ServerAddress { get; set; }
        public bool DisconnectOnSleep { get; set; }
    }

    public class NEVpnProtocolIke2 : NEVpnProtocol
    {
        public NSData SharedSecretReference { get; set; }
        public string RemoteIdentifier { get; set; }
        public string LocalIdentifier { get; set; }
        public NEVpnIkeAuthenticationMethod AuthenticationMethod { get; set; }
    }

    public class NEVpnConnection : NSObject
    {
        private static readonly List<EventHandler<NSNotificationEventArgs>> observers = new List<EventHandler<NSNotificationEventArgs>>();

        public NEVpnStatus Status { get; private set; } = NEVpnStatus.Disconnected;

        public static class Notifications
        {
            /// <summary>
            /// The returned token does nothing on Dispose, so the handler stays registered; in
            /// Xamarin.Mac disposing the token removes the observer.
            /// </summary>
            public static NSObject ObserveStatusDidChange(EventHandler<NSNotificationEventArgs> handler)
            {
                observers.Add(handler);
                return new NSObject();
            }
        }

        public bool StartVpnTunnel(out NSError error)
        {
            var saved = NEVpnManager.Saved;
            if (saved == null || !saved.Enabled || string.IsNullOrEmpty(saved.ProtocolConfiguration?.ServerAddress))
            {
                error = new NSError { Code = 1, LocalizedDescription = "The VPN configuration is invalid." };
                return false;
            }
            error = null;
            Post(NEVpnStatus.Connecting, NEVpnStatus.Connected);
            return true;
        }

        public void StopVpnTunnel()
        {
            Post(NEVpnStatus.Disconnecting, NEVpnStatus.Disconnected);
        }

        // The tunnel takes a moment to come up or down.
        private void Post(NEVpnStatus first, NEVpnStatus then)
        {
            Post(first);
            Task.Delay(100).ContinueWith(task => Post(then));
        }

        private void Post(NEVpnStatus status)
        {
            Status = status;
            foreach (var observer in observers.ToArray())
                observer(this, new NSNotificationEventArgs());
        }
    }

    public class NEVpnManager : NSObject
    {
        public static NEVpnManager SharedManager { get; } = new NEVpnManager();

        internal static NEVpnManager Saved { get; private set; }

        public bool Enabled { get; set; }

        public NEVpnProtocol ProtocolConfiguration { get; set; }

        public NEVpnConnection Connection { get; } = new NEVpnConnection();

        /// <summary>
        /// Loads synchronously and calls the handler before returning, while the real call
        /// completes later.
        /// </summary>
        public void LoadFromPreferences(Action<NSError> completionHandler)
        {
            LoadFromPreferencesAsync().Wait();
            completionHandler(null);
        }

        public Task LoadFromPreferencesAsync()
        {
            Enabled = Saved?.Enabled ?? false;
            ProtocolConfiguration = Saved?.ProtocolConfiguration;
            return Task.CompletedTask;
        }

        public Task SaveToPreferencesAsync()
        {
            // Kept only in memory for this process; the real manager saves the configuration to
            // the system's VPN preferences.
            Saved = new NEVpnManager { Enabled = Enabled, ProtocolConfiguration = ProtocolConfiguration };
            return Task.CompletedTask;
        }

        public Task RemoveFromPreferencesAsync()
        {
            Saved = null;
            return LoadFromPreferencesAsync();
        }
    }
}
