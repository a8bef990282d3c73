/*
 * Contracts that core code resolves from DiContainer: settings storage, product and device
 * details, web views, the VPN connection, websockets, OAuth tokens, user management, purchases and
 * notifications, plus the status enums they report.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;

namespace Dalrotia.VPN.Core
{
    public interface ISettings
    {
        /// <summary>
        /// Callers read with a fallback: AppSettings passes "{}" so parsing always gets an object,
        /// and an empty string is used to mean not set.
        /// </summary>
        string Get(string key, string defaultValue);
        void Set(string key, string value);
    }

    public interface IProductSettings
    {
        string ProductVersion { get; }
        string ProductLanguage { get; }
        string MixpanelDevToken { get; }
        string MixpanelProdToken { get; }
    }

    public interface IDevice
    {
        bool IsSandboxed();
        string OperatingSystem { get; }
        string MachineName { get; }
    }

    public interface IApplicationIds
    {
        string TrackingId { get; }
        string DeviceId { get; }
    }

    public interface IWebViewer
    {
        Task Show(string url);
    }

    public enum VpnStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public class RegionConnectionSettings
    {
        public string Host { get; set; }
    }

    /// <summary>
    /// VpnController turns StateChanged into its vpn/status event, after which the page reads
    /// Status as its enum name, e.g. "Connecting".
    /// </summary>
    public interface IVpnConnector
    {
        Task Connect(RegionConnectionSettings connectionSettings, string user, string password);
        Task Disconnect();
        VpnStatus Status { get; }
        event EventHandler<EventArgs> StateChanged;
    }

    public enum WsStatus
    {
        Disconnected,
        Connected
    }

    public interface IWebSocket
    {
        WsStatus Status { get; }
        Task Connect(string url);
        Task Send(string message);
        Task Close();
        event EventHandler<EventArgs<string>> OnMessage;
    }

    public interface IOAuth
    {
        string AccessToken { get; }
        string AccessTokenHash { get; }
        event EventHandler<EventArgs<string>> AccessTokenChanged;
        /// <summary>
        /// VpnController calls Refresh with each new user-management token, and reads AccessToken
        /// for API requests and as the VPN password.
        /// </summary>
        Task Refresh(string token);
        void Clear();
        void ApplyTokenData(string tokenData);
    }

    public interface IUserManagement
    {
        string Token { get; }
        event EventHandler<EventArgs<string>> TokenChanged;
        Task StartLogin();
        Task StartUpgrade();
        Task OpenDashboard();
        void Clear();
    }

    public interface IStore
    {
        Task Purchase();
    }

    public interface IInternetAvailabilityMonitor
    {
    }

    public interface IUserNotificationCenter
    {
        void Deliver(string title, string informativeText);
    }

    public class License : IDisposable
    {
        public event EventHandler LicenseChanged;

        public void Dispose()
        {
        }
    }
}
