/*
 * Fetches JSON from a web API, keeps the result in Data and mirrors the raw JSON in settings under
 * a name. VpnApiClient builds the URL, GETs or POSTs a JSON body, adds a bearer token when there
 * is one, deserializes the reply and raises DataChanged. JsonApiClient wraps a JObject client,
 * converting its Data to T on each read and skipping refreshes its validator rejects.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public interface IVpnApiClient<T>
    {
        T Data { get; }
        event EventHandler DataChanged;
        Task Refresh(string query = "", JObject body = null);
        void Clear();
    }

    public class VpnApiClient<T> : IVpnApiClient<T>
    {
        private readonly ISettings settings;
        private readonly HttpClient httpClient;
        private readonly string baseUrl;
        private readonly string route;
        private readonly string name;
        private readonly Func<string> accessToken;

        /// <summary>
        /// Settings and the token come from DiContainer; the token is looked up per request, so
        /// token changes apply at once.
        /// </summary>
        public VpnApiClient(string baseUrl, string route, string name)
            : this(DiContainer.Resolve<ISettings>(), new HttpClient(), baseUrl, route, name, () => DiContainer.Resolve<IOAuth>()?.AccessToken)
        {
        }

        public VpnApiClient(ISettings settings, HttpClient httpClient, string baseUrl, string route, string name, Func<string> accessToken)
        {
            this.settings = settings;
            this.httpClient = httpClient;
            this.baseUrl = baseUrl;
            this.route = route;
            this.name = name;
            this.accessToken = accessToken;

            // Data starts from JSON saved by an earlier refresh, so it is there before the first
            // request; an empty name turns this off.
            var stored = string.IsNullOrEmpty(name) ? null : settings.Get(name, "");
            if (!string.IsNullOrEmpty(stored))
            {
                this.Data = JsonConvert.DeserializeObject<T>(stored);
            }
        }

        public T Data { get; private set; }

        public event EventHandler DataChanged;

        public async Task Refresh(string query = "", JObject body = null)
        {
            // Plain concatenation: base "a/", route "b" and query "?c" give "a/b?c"; no separators
            // are added.
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, this.baseUrl + this.route + query);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }

            // A failed status throws before Data, the stored copy or DataChanged change, so the
            // last good data stays.
            var json = await this.Send(request);
            this.Data = JsonConvert.DeserializeObject<T>(json);
            if (!string.IsNullOrEmpty(this.name))
            {
                this.settings.Set(this.name, json);
            }
            this.DataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends an authorized GET for any path and returns the raw body without touching Data.
        /// </summary>
        public Task<string> Get(string path)
        {
            return this.Send(new HttpRequestMessage(HttpMethod.Get, this.baseUrl + path));
        }

        /// <summary>
        /// Empties the stored copy too, but raises no DataChanged.
        /// </summary>
        public void Clear()
        {
            this.Data = default(T);
            if (!string.IsNullOrEmpty(this.name))
            {
                this.settings.Set(this.name, "");
            }
        }

        private async Task<string> Send(HttpRequestMessage request)
        {
            var token = this.accessToken?.Invoke();
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await this.httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }

    public class JsonApiClient<T> : IVpnApiClient<T>
    {
        private readonly IVpnApiClient<JObject> client;

        public JsonApiClient(IVpnApiClient<JObject> client)
        {
            this.client = client;
        }

        public Func<bool> InputDataValidator { get; set; }

        /// <summary>
        /// Converted on every read, so each access returns a new T.
        /// </summary>
        public T Data => this.client.Data == null ? default(T) : this.client.Data.ToObject<T>();

        /// <summary>
        /// Handlers attach to the inner client, which is then the sender.
        /// </summary>
        public event EventHandler DataChanged
        {
            add { this.client.DataChanged += value; }
            remove { this.client.DataChanged -= value; }
        }

        public Task Refresh(string query = "", JObject body = null)
        {
            // A validator returning false skips the request and leaves Data as it was.
            return this.InputDataValidator == null || this.InputDataValidator() ? this.client.Refresh(query, body) : Task.CompletedTask;
        }

        public void Clear()
        {
            this.client.Clear();
        }
    }

    public class UserProfile
    {
        /// <summary>
        /// Every JSON property of the profile lands in Fields, since the class declares no others.
        /// </summary>
        [JsonExtensionData]
        public JObject Fields { get; set; }
    }
}
