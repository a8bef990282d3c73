/*
 * Keeps the OAuth access token in step with the JSON held by an API client and refreshes it before
 * it expires. Token data can come from the client's DataChanged event, from a launcher code
 * exchange through Refresh, or as raw JSON through ApplyTokenData, and all of it goes through
 * HandleHttpResponse. A new token raises AccessTokenChanged, which raises UserRegisteredChanged,
 * and starts a background timer that requests a refresh-token grant after expires_in seconds.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.OeConnector {
  [DiContainer.Export(typeof(IOAuth))]
  public class OAuth : IOAuth {
    private readonly IVpnApiClient<JObject> apiClient;

    public OAuth()
        : this(new VpnApiClient<JObject>(
          DiContainer.Resolve<ISettings>(),
          new HttpClient(),
          VpnSettings.OeApiUrl,
          "oauth/token",
          "OAuth",
          null
      )) { }

    public OAuth(IVpnApiClient<JObject> apiClient) {
      this.apiClient = apiClient;
      // The cached token is taken here without raising events or scheduling a refresh.
      AccessToken = this.apiClient.Data?["access_token"]?.ToString();
      this.apiClient.DataChanged += OnDataChanged;
      // Each token change raises UserRegisteredChanged again with "true" or "false".
      AccessTokenChanged += (sender, e) => UserRegisteredChanged?.Invoke(this, new EventArgs<string>(IsUserRegistered()));
    }

    public string AccessToken { get; private set; }

    public string AccessTokenHash {
      get {
        var rawHash = Cryptography.ComputeSha1(AccessToken);
        // An empty hash gives an empty string, not a bare "sha1:" prefix.
        return !string.IsNullOrEmpty(rawHash) ? $"sha1:{rawHash}" : String.Empty;
      }
    }

    public event EventHandler<EventArgs<string>> AccessTokenChanged;

    [Routing("userRegistered")]
    public event EventHandler<EventArgs<string>> UserRegisteredChanged;

    [Routing("userRegistered")]
    private string IsUserRegistered() {
      return (!JwtToken.IsAnonymousToken(AccessToken)).ToString().ToLower();
    }

    public async Task Refresh(string token) {
      if (String.IsNullOrEmpty(token))
        return;
      await apiClient.Refresh($"?grant_type=authorization_code&client_id=avpn0&code=lt-launcher-{token}", null);
    }

    public void Clear() {
      apiClient.Clear();
      AccessToken = String.Empty;
      AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
    }

    private void OnDataChanged(object sender, EventArgs args) {
      HandleHttpResponse();
    }

    public void ApplyTokenData(string tokenData) {
      var response = JsonConvert.DeserializeObject<JObject>(tokenData);
      HandleHttpResponse(response);
    }

    private void HandleHttpResponse() {
      HandleHttpResponse(apiClient.Data);
    }

    private void HandleHttpResponse(JObject response) {
      if (response == null) return;
      // Identical token data is ignored, so it raises no duplicate event and starts no second
      // refresh timer.
      if (response["access_token"]?.ToString() != AccessToken) {
        AccessToken = response["access_token"]?.ToString();
        AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
        // With expires_in 3600 the refresh waits 3,600,000 ms, and this call does not wait for
        // that task.
        RefreshOnTtl((int)response["expires_in"], response["refresh_token"]?.ToString(), response["access_token"]?.ToString()).CatchAll();
      }
    }

    private async Task RefreshOnTtl(int ttlSeconds, string refreshToken, string accessToken) {
      await Task.Delay(ttlSeconds * 1000);
      // Cleared or replaced meanwhile: the refresh token is no longer the session's.
      if (AccessToken != accessToken)
        return;

      await apiClient.Refresh($"?grant_type=refresh_token&client_id=avpn0&refresh_token={refreshToken}", null);
      // Reads the client data that the refresh left behind; if DataChanged already handled it, the
      // equality check makes this call do nothing.
      HandleHttpResponse();
    }
  }
}
