/*
 * Builds the JSON request bodies for the device status sync and the login flows, and sends each
 * one through an IOeWebSocket. Each public call pairs a fixed command name with its data object in
 * a request, then returns whatever webSocket.Request yields. The ordering of calls is left to the
 * IOeWebSocket; OeWebSocket handles them one at a time. The constructors chain: the parameterless
 * one takes the URL from VpnSettings and an IWebSocket from the container. The middle one wraps
 * that socket in an OeWebSocket and resolves the device ids and product settings.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.OeConnector;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.VPN.OeConnector
{
    public sealed class OeMessenger : IOeMessenger
    {
        private readonly IOeWebSocket webSocket;

        private readonly IApplicationIds applicationIds;
        private readonly IProductSettings productSettings;

        public OeMessenger()
            : this(VpnSettings.OeWebsocketUrl, DiContainer.Resolve<IWebSocket>())
        {
        }

        public OeMessenger(string url, IWebSocket webSocket)
            : this(new OeWebSocket(url, webSocket), DiContainer.Resolve<IApplicationIds>(), DiContainer.Resolve<IProductSettings>())
        {
        }

        /// <summary>
        /// Any of the three arguments may be null. The ids and settings are read with
        /// null-conditionals, and Close and Dispose skip a null socket, but the request methods
        /// call webSocket directly.
        /// </summary>
        public OeMessenger(IOeWebSocket webSocket, IApplicationIds applicationIds, IProductSettings productSettings)
        {
            this.webSocket = webSocket;
            this.applicationIds = applicationIds;
            this.productSettings = productSettings;
        }

        public async Task<OeMessage> SyncStatus()
        {
            var device = DiContainer.Resolve<IDevice>();
            // Device fields fall back when their source is missing: language becomes en-US, and os
            // and name become empty strings. A missing applicationIds leaves deviceid null in the
            // JSON, and the other values are fixed literals.
            var data = new JObject
            {
                {"agentVersion", "1.0"},
                {"language", productSettings?.ProductLanguage ?? "en-US"},
                {"os", device?.OperatingSystem ?? string.Empty},
                {"type", "LAPTOP"},
                {"name", device?.MachineName ?? string.Empty},
                {"deviceid", applicationIds?.DeviceId},
                {"rndsnr", "1111"},
                {"osVersion", "10.2"},
                {
                    "services",
                    new JObject
                    {
                        {
                            "vpn",
                            new JObject
                            {
                                {"status", new JObject {{"about", new JObject {{"version", "1.0"}}}}}
                            }
                        }
                    }
                }
            };

            var message = OeMessage.CreateRequest("DEV.ANONYMOUS.SYNC_STATUS", data);
            // The result is passed through unchanged, including the failed response that
            // OeWebSocket builds when it times out.
            return await webSocket.Request(message);
        }

        /// <summary>
        /// There is no default for section here, so the interface's "login" default applies only to
        /// calls made through IOeMessenger. A call made on the OeMessenger type must pass a value.
        /// </summary>
        public async Task<OeMessage> RequestGenerateAdlu(string section)
        {
            var data = new JObject()
            {
                {"service", "vpn"},
                {"deviceid", applicationIds?.DeviceId},
                {"section", section},
                {"partnerId", "dalrotia"}
            };

            var message = OeMessage.CreateRequest("AUTH.LOGIN.GENERATE_ADLU", data);
            return await webSocket.Request(message);
        }

        /// <summary>
        /// Unlike the ADLU request, this body carries no deviceid.
        /// </summary>
        public async Task<OeMessage> RequestGenerateOtlu(string section)
        {
            var data = new JObject()
            {
                {"service", "vpn"},
                {"section", section},
                {"partnerId", "dalrotia"}
            };

            var message = OeMessage.CreateRequest("AUTH.LOGIN.GENERATE_OTLU", data);
            return await webSocket.Request(message);
        }

        /// <summary>
        /// The device id and the token go under the short keys d and t.
        /// </summary>
        public async Task<OeMessage> LoginWithToken(string token)
        {
            var data = new JObject()
            {
                {"d", applicationIds?.DeviceId},
                {"t", token},
                {"service", "vpn"},
                {"partnerId", "dalrotia"}
            };

            var message = OeMessage.CreateRequest("AUTH.LOGIN.SID_TOK", data);
            return await webSocket.Request(message);
        }

        public async Task<OeMessage> PollForToken(string loginToken)
        {
            var data = new JObject()
            {
                {"token", loginToken}
            };
            var message = OeMessage.CreateRequest("AUTH.REGISTER.DEVICE_ADTOK", data);
            return await webSocket.Request(message);
        }

        /// <summary>
        /// Close only closes the socket, while Dispose also releases it.
        /// </summary>
        public void Close()
        {
            webSocket?.Close();
        }

        public void Dispose()
        {
            webSocket?.Dispose();
        }
    }
}
