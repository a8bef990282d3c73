/*
 * Base URLs for the API and websocket, read from settings on each access, with built-in defaults
 * when unset.
 */
namespace Dalrotia.VPN.Core
{
    public static class VpnSettings
    {
        public static string OeApiUrl => DiContainer.Resolve<ISettings>().Get("oe_api", "https://api.portal.example/");

        public static string OeWebsocketUrl => DiContainer.Resolve<ISettings>().Get("oe_websocket", "wss://oe.portal.example/");
    }
}
