/*
 * Integration tests for the login, OAuth and store plugins, run against the backend process that
 * the class fixture shares. Before each test, the constructor gives HOME a new temp folder, puts
 * stubs/bin ahead of PATH, and registers the macOS settings, product settings, web viewer and
 * WebSocket. It also points the API and WebSocket settings at the backend, clears every token, and
 * registers the plugin types from the OAuth assembly. Many assertions check the backend's printed
 * output through WaitFor, and SignIn runs the link login until a token arrives.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.OeConnector;
using Dalrotia.VPN.Shared.OSX;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// One Backend serves every test in the class. Its output builds up across tests, so WaitFor can
/// match a line an earlier test caused.
/// </summary>
public class PluginTests : IClassFixture<Backend>
{
    private readonly Backend backend;
    private readonly Settings settings = new Settings();

    public PluginTests(Backend backend)
    {
        this.backend = backend;
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("plugin").FullName);
        // Commands the plugins start by name are found in stubs/bin first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Backend.Repository, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        DiContainer.SetInstance<ISettings>(settings);
        DiContainer.SetInstance<IProductSettings>(new ProductSettings());
        DiContainer.SetInstance<IWebViewer>(new WebViewer());
        // The WebSocket is made once and then reused.
        DiContainer.SetActivator<IWebSocket>(() => new WebSocketOsx(), CreationMode.Singleton);
        settings.Set("oe_api", backend.Url);
        settings.Set("oe_websocket", backend.WebSocketUrl);
        // Emptying the tokens makes each test start signed out.
        settings.Set("oe_token", "");
        settings.Set("OAuth", "");
        settings.Set("UserProfile", "");
        Load(typeof(OAuth));
    }

    /// <summary>
    /// Registers the three plugin interfaces from the assembly of the given type. Calling it again
    /// with another plugin's type switches the implementations that later Resolve calls return.
    /// </summary>
    static void Load(Type plugin)
    {
        var exportedTypes = DiContainer.GetExportedTypes(plugin.Assembly);
        DiContainer.Register<IOAuth>(exportedTypes);
        DiContainer.Register<IUserManagement>(exportedTypes);
        DiContainer.Register<IStore>(exportedTypes);
    }

    async Task<string> SignIn()
    {
        var login = DiContainer.Resolve<IUserManagement>();
        // Continuations run asynchronously, so the code after await does not run inline on the
        // thread that raised TokenChanged.
        var token = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        login.TokenChanged += (s, e) => token.TrySetResult(e.Value);
        await login.StartLogin();
        // The 10 s delay acts as a timeout, and Assert.Same fails if the delay wins.
        Assert.Same(token.Task, await Task.WhenAny(token.Task, Task.Delay(10000)));
        await Task.Delay(200); // the handler closes its socket after TokenChanged
        return token.Task.Result;
    }

    [Fact]
    public async Task LoginThroughTheLinkThenOAuthGivesARegisteredAccessToken()
    {
        var token = await SignIn();
        Assert.Equal(token, settings.Get("oe_token", ""));
        Assert.NotNull(backend.WaitFor("page: login"));

        var oauth = DiContainer.Resolve<IOAuth>();
        string registered = null;
        new Router(new PageMessenger()).AddAllRoutes(new ReflectionService(oauth));
        ((OAuth)oauth).UserRegisteredChanged += (s, e) => registered = e.Value;
        await oauth.Refresh(token);

        Assert.False(JwtToken.IsAnonymousToken(oauth.AccessToken));
        Assert.Equal(oauth.AccessToken, (string)JObject.Parse(settings.Get("OAuth", ""))["access_token"]);
        // The hash is "sha1:" followed by the SHA-1 of the access token.
        Assert.Equal("sha1:" + Cryptography.ComputeSha1(oauth.AccessToken), oauth.AccessTokenHash);
        Assert.Equal("true", registered);

        // The plugin registers the profile client under the name "UserProfile".
        var profile = (IVpnApiClient<UserProfile>)DiContainer.Get("UserProfile");
        await profile.Refresh();
        Assert.EndsWith("@portal.example", (string)profile.Data.Fields["email"]);

        DiContainer.Resolve<IUserManagement>().Clear();
        Assert.Equal("", settings.Get("oe_token", "x"));
    }

    [Fact]
    public async Task UpgradeAndDashboardOpenOneTimeLinks()
    {
        await SignIn();
        await DiContainer.Resolve<IStore>().Purchase();
        Assert.NotNull(backend.WaitFor("page: upgrade"));
        await DiContainer.Resolve<IUserManagement>().OpenDashboard();
        Assert.NotNull(backend.WaitFor("page: tour-2"));
    }

    [Fact]
    public async Task OAuthRefreshesOnExpiryAppliesTokenDataAndClears()
    {
        var oauth = DiContainer.Resolve<IOAuth>();
        await oauth.Refresh(await SignIn());
        var first = oauth.AccessToken;
        // The user ID is the last space-separated word of the backend's token-exchange line.
        var user = backend.WaitFor("oauth/token authorization_code").Split(' ')[^1];

        await DiContainer.Resolve<IUserManagement>().OpenDashboard();
        Assert.NotNull(backend.WaitFor("page: tour-2"));
        settings.Set("oe_token", "");
        await new OeLoginHandler(settings, new OeMessenger(), new WebViewer()).OpenDashboard();
        // Even with oe_token cleared, a new handler's dashboard link must be logged for the same
        // user.
        Assert.EndsWith("-> " + user, backend.WaitFor("page: dashboard en-US"));

        var changed = new TaskCompletionSource<string>();
        oauth.AccessTokenChanged += (s, e) => changed.TrySetResult(e.Value);
        // The backend was started with --ExpiresIn 3. The test waits up to 8 s for the access
        // token to change without any call from the test.
        Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(8000)));
        Assert.NotEqual(first, oauth.AccessToken);

        oauth.Clear();
        Assert.Equal("", oauth.AccessToken);
        Assert.Equal("", settings.Get("OAuth", "x"));
        // Waiting past that interval shows that nothing brings a token back after Clear.
        await Task.Delay(3500);
        Assert.Equal("", oauth.AccessToken);
        oauth.ApplyTokenData("{\"access_token\":\"" + first + "\",\"expires_in\":3600}");
        Assert.Equal(first, oauth.AccessToken);

        var profile = (IVpnApiClient<UserProfile>)DiContainer.Get("UserProfile");
        oauth.Clear();
        await profile.Refresh();
        // With OAuth cleared, a profile refresh leaves Data null rather than throwing.
        Assert.Null(profile.Data);
    }

    [Fact]
    public async Task AnUnknownTokenIsRefusedEverywhere()
    {
        settings.Set("oe_token", "unknown");
        Load(typeof(OAuth));
        await DiContainer.Resolve<IUserManagement>().StartUpgrade();
        Assert.NotNull(backend.WaitFor("AUTH.LOGIN.SID_TOK -> ERROR"));

        var oauth = DiContainer.Resolve<IOAuth>();
        await Assert.ThrowsAsync<HttpRequestException>(() => oauth.Refresh("unknown"));
        // A failed refresh leaves AccessToken null, whereas Clear sets it to "".
        Assert.Null(oauth.AccessToken);

        // The WebSocket URL points to a path that does not exist. Both calls must throw, so a
        // failed first attempt does not hide the error on the second.
        var offline = new OeMessenger(backend.WebSocketUrl + "x", new WebSocketOsx());
        await Assert.ThrowsAsync<WebSocketException>(() => offline.SyncStatus());
        await Assert.ThrowsAsync<WebSocketException>(() => offline.SyncStatus());
    }

    [Fact]
    public async Task AnUnopenedLoginLinkTimesOut()
    {
        var shown = new RecordingViewer();
        var login = new OeLoginHandler(settings, new OeMessenger(), shown);
        login.TokenChanged += (s, e) => throw new InvalidOperationException("signed in");
        // Two logins run at once through a viewer that only records the URL. The handler throws if
        // a token ever arrives, and after 5 s both Token and the stored oe_token must still be
        // empty.
        await Task.WhenAll(login.StartLogin(), login.StartLogin());
        Assert.Contains("/login/", shown.Url);
        await Task.Delay(5000);
        Assert.Equal("", login.Token);
        Assert.Equal("", settings.Get("oe_token", ""));
    }

    [Fact]
    public async Task ApiClientsKeepTheirDataAndSendTheBearerToken()
    {
        var oauth = DiContainer.Resolve<IOAuth>();
        await oauth.Refresh(await SignIn());
        var client = new VpnApiClient<JObject>(settings, new HttpClient(), backend.Url, "v2/me", "me", () => oauth.AccessToken);
        await client.Refresh();
        // A second client with the same "me" key and no token provider sees the same Data. This
        // shows the data is stored in settings under that key.
        Assert.Equal(client.Data, new VpnApiClient<JObject>(settings, new HttpClient(), backend.Url, "v2/me", "me", null).Data);
        // With an empty key and an empty token, Refresh has to throw.
        await Assert.ThrowsAsync<HttpRequestException>(() => new VpnApiClient<JObject>(settings, new HttpClient(), backend.Url, "v2/me", "", () => "").Refresh());
        client.Clear();
        // Clear removes the stored data for its key, so a new client finds none.
        Assert.Null(new VpnApiClient<JObject>(settings, new HttpClient(), backend.Url, "v2/me", "me", null).Data);
    }

    [Fact]
    public async Task JsConnectorTakesThePagesTokenAndOpensDashboardAndPayment()
    {
        var oauth = DiContainer.Resolve<IOAuth>();
        await oauth.Refresh(await SignIn());
        var accessToken = oauth.AccessToken;
        // From here on, Resolve returns the JS connector plugin's types.
        Load(typeof(Dalrotia.VPN.JsOeConnector.Authenticator));

        var page = new PageMessenger();
        new Router(page).AddAllRoutes(new ReflectionService(DiContainer.Resolve<IOAuth>()));
        // The page hands its access token in through the accessToken route, and the plugin replies
        // with userRegistered "true".
        page.FromPage("{\"service\":\"Router\",\"message\":{\"method\":\"accessToken\",\"data\":\"" + accessToken + "\"}}");
        Assert.Contains("{\"service\":\"Router\",\"message\":{\"method\":\"userRegistered\",\"data\":\"true\"}}", page.Sent);

        await DiContainer.Resolve<IUserManagement>().OpenDashboard();
        Assert.NotNull(backend.WaitFor("page: dashboard en ->"));
        await DiContainer.Resolve<IStore>().Purchase();
        Assert.NotNull(backend.WaitFor("page: payment"));
    }

    /// <summary>
    /// Keeps only the URL it was last asked to show and opens nothing.
    /// </summary>
    class RecordingViewer : IWebViewer
    {
        public string Url;

        public Task Show(string url)
        {
            Url = url;
            return Task.CompletedTask;
        }
    }
}
