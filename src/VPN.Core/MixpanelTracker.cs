/*
 * Sends analytics events to Mixpanel's track endpoint. Each event carries the token, the tracking
 * id as distinct_id and the product, then the caller's properties; the JSON is Base64-encoded and
 * posted as the form field data. The endpoint base comes from the mixpanel_api setting, so
 * ISettings must be registered in DiContainer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public static class Tracker
    {
        public static class Events
        {
            public const string GuiOpened = "GUI Opened";
            public const string UpdateFinished = "Update Finished";
        }
    }

    public class MixpanelTracker
    {
        /// <summary>
        /// One client shared by all trackers, so connections are reused across events.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private readonly string trackingId;
        private readonly string token;
        private readonly string product;

        public MixpanelTracker(string trackingId, string token, string product)
        {
            this.trackingId = trackingId;
            this.token = token;
            this.product = product;
        }

        public async Task Track(string eventName, Dictionary<string, string> properties)
        {
            var eventProperties = new JObject { ["token"] = this.token, ["distinct_id"] = this.trackingId, ["product"] = this.product };
            foreach (var property in properties)
            {
                // Caller properties overwrite the fixed ones on a key clash, e.g. a "product"
                // entry replaces this.product.
                eventProperties[property.Key] = property.Value;
            }

            var data = new JObject { ["event"] = eventName, ["properties"] = eventProperties }.ToString(Formatting.None);
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) });
            var url = DiContainer.Resolve<ISettings>().Get("mixpanel_api", "https://api.mixpanel.com/") + "track";
            (await httpClient.PostAsync(url, content)).EnsureSuccessStatusCode();
        }
    }
}
