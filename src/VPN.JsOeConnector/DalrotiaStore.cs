/*
 * Asks the API for the app-scoped VPN payment URL and shows it in the web viewer, if one is
 * registered.
 */
using Dalrotia.VPN.Core;
using Dalrotia.Messaging;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Dalrotia.VPN.Core.VpnSettings;

namespace Dalrotia.VPN.JsOeConnector
{
    [DiContainer.Export(typeof(IStore))]
    public class DalrotiaStore : IStore
    {
        public async Task Purchase()
        {
            var api = new VpnApiClient<JObject>(OeApiUrl, "payment-urls", "");
            // Reads data[0].attributes.url from the response, so only the first entry in the data
            // array is used.
            string uri = (string)JObject.Parse(await api.Get("v2/payment-urls?filter[scope]=app&filter[app.service]=vpn"))["data"][0]["attributes"]["url"];

            if (!string.IsNullOrEmpty(uri))
            {
                DiContainer.Resolve<IWebViewer>()?.Show(uri);
            }
        }
    }
}
