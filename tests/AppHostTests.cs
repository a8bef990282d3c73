using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The app host, started through MainClass with its settings pointing at the backend; the test types its standard input.
public sealed class AppHost : Started
{
    /// <summary>
    /// Each AppHost gets its own temporary directory, and the started app uses it as HOME, so its
    /// preferences, launch agents and logs stay under it.
    /// </summary>
    public readonly string Home = Directory.CreateTempSubdirectory("apphost").FullName;

    public AppHost(Backend backend, string settings = "")
    {
        // The preferences file must exist before Run. Tests may also add files under Home before
        // the first Run.
        var preferences = Path.Combine(Home, "Library/Preferences");
        Directory.CreateDirectory(preferences);
        // All three endpoints point at the backend. The settings argument is spliced raw inside
        // the JSON object, so it must be empty or start with a comma, as in
        // ",\"userSettings\":\"{}\"".
        File.WriteAllText(Path.Combine(preferences, "com.dalrotia.PhantomVPN.json"),
            $"{{\"oe_api\":\"{backend.Url}\",\"oe_websocket\":\"{backend.WebSocketUrl}\",\"mixpanel_api\":\"{backend.Url}\"{settings}}}");
    }

    public AppHost Run(string arguments = "", bool sandboxed = false)
    {
        // The app's dll path is derived from the test output path by swapping the folder, so both
        // projects must be built with the same configuration and output layout.
        var dll = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/Dalrotia.AppHost.OSX/bin/") + "Dalrotia.AppHost.OSX.dll";
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardInput = true };
        start.Environment["HOME"] = Home;
        // Stubs come first on PATH, so any command the app starts by name resolves to a stub
        // before a system tool.
        start.Environment["PATH"] = Path.Combine(Repository, "stubs/bin") + ":/usr/bin:/bin";
        // Only a sandboxed run gets a container id.
        start.Environment["APP_SANDBOX_CONTAINER_ID"] = sandboxed ? "com.dalrotia.PhantomVPN" : null;
        Start(start);
        return this;
    }

    /// <summary>
    /// Each call is one line on the app's standard input. It carries either a page envelope or a
    /// plain command such as "click" or "resign".
    /// </summary>
    public void Type(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// Data is inserted as raw JSON, so a string value must carry its own quotes. Null data leaves
    /// out the "data" member.
    /// </summary>
    public void Page(string method, string data = null, string service = "Router") =>
        Type($"{{\"service\":\"{service}\",\"message\":{{\"method\":\"{method}\"{(data == null ? "" : ",\"data\":" + data)}}}}}");

    /// <summary>
    /// Only replies the app echoes as "page &lt;- " for the Router service and this method match.
    /// Null means nothing arrived within the timeout.
    /// </summary>
    public string Received(string method, int seconds = 10) => WaitFor($"page <- {{\"service\":\"Router\",\"message\":{{\"method\":\"{method}\"", seconds);
}

public class AppHostTests : IClassFixture<Backend>
{
    private readonly Backend backend;

    public AppHostTests(Backend backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void StartsWithThePageAndAnswersItsRoutes()
    {
        using var app = new AppHost(backend).Run();
        Assert.NotNull(app.WaitFor("page: loaded"));
        Assert.NotNull(app.WaitFor("window: shown"));
        Assert.NotNull(backend.WaitFor("track: GUI Opened"));

        // An unknown method and a non-envelope line go first. The following routes must still be
        // answered, and the final check confirms "nowhere" never appears in the output.
        app.Page("nowhere");
        app.Type("not an envelope");
        app.Page("uiLanguage");
        Assert.EndsWith("\"data\":\"en-US\"}}", app.Received("uiLanguage"));
        app.Page("features/get");
        Assert.Contains("\"trial\":false", app.Received("features/get"));
        app.Page("isSandBoxed");
        Assert.Contains("\"False\"", app.Received("isSandBoxed"));
        app.Page("settings", "{\"theme\":\"dark\"}");
        app.Page("settings");
        Assert.Contains("{\"theme\":\"dark\"}", app.Received("settings"));
        app.Page("userSettings", "{\"autoStart\":true}");
        app.Page("userSettings");
        Assert.Contains("{\"autoStart\":true}", app.Received("userSettings"));
        Assert.True(File.Exists(Path.Combine(app.Home, "Library/LaunchAgents/com.dalrotia.PhantomVPN.plist")));
        // The file URL is sent before the backend URL. Once the browser line for the http URL has
        // appeared, the file URL gets one more second to show up.
        app.Page("openUrlInDefaultBrowser", "{\"url\":\"file:///etc/passwd\"}");
        app.Page("openUrlInDefaultBrowser", $"{{\"url\":\"{backend.Url}payment\"}}");
        Assert.EndsWith("/payment", app.WaitFor("browser:"));
        Assert.Null(app.WaitFor("passwd", 1));
        // Zero seconds means a single check with no waiting.
        Assert.Null(app.WaitFor("nowhere", 0));

        app.Page("hide", null, "WebAppHost");
        Assert.NotNull(app.WaitFor("window: closed"));
        app.Page("quit", null, "WebAppHost");
        Assert.NotNull(app.WaitFor("app: terminated"));
    }

    [Fact]
    public void StatusItemTogglesTheWindowAndFollowsTheDesktopVpn()
    {
        using var app = new AppHost(backend).Run("--hidden");
        Assert.NotNull(app.WaitFor("status item: Disconnected"));
        // Two seconds without a window shows that --hidden starts with only the status item.
        Assert.Null(app.WaitFor("window: shown", 2));
        app.Type("click");
        Assert.NotNull(app.WaitFor("window: shown"));
        app.Type("resign");
        Assert.NotNull(app.WaitFor("window: closed"));

        app.Page("vpn/connect", "{\"host\":\"127.0.0.1\"}");
        Assert.NotNull(app.WaitFor("\"method\":\"vpn/status\",\"data\":\"Connecting\""));
        Assert.NotNull(app.WaitFor("\"method\":\"vpn/status\",\"data\":\"Disconnected\""));
    }

    [Fact]
    public void AccountRoutesSignInAndOut()
    {
        using var app = new AppHost(backend).Run();
        app.Page("account/login");
        // Login goes through the backend, so this allows more than the default ten seconds.
        Assert.EndsWith("\"data\":\"true\"}}", app.Received("userRegistered", 15));
        app.Page("account/profile");
        Assert.Contains("@portal.example", app.Received("account/profile"));
        app.Page("account/dashboard");
        Assert.NotNull(backend.WaitFor("page: tour-2"));
        app.Page("account/upgrade");
        Assert.NotNull(backend.WaitFor("page: upgrade"));
        app.Page("account/logout");
        Assert.NotNull(app.WaitFor("\"method\":\"userRegistered\",\"data\":\"false\""));
    }

    [Fact]
    public void TheSandboxedAppUsesNetworkExtensionAndTheStore()
    {
        // Giving userSettings makes the install not fresh.
        using var app = new AppHost(backend, ",\"userSettings\":\"{}\"").Run("", sandboxed: true);
        app.Page("translatedStrings", "{\"earlyBirdTitle\":\"Phantom\",\"earlyBirdNotice\":\"Early bird price\"}");
        Assert.NotNull(app.WaitFor("notification: Phantom: Early bird price"));
        app.Page("appSettings");
        Assert.Contains("\"showEula\":true", app.Received("appSettings"));
        app.Page("features/get");
        Assert.Contains("\"trial\":true", app.Received("features/get"));

        app.Page("vpn/connect", "{\"host\":\"vpn.example\"}");
        Assert.NotNull(app.WaitFor("\"data\":\"Connected\""));
        Assert.NotNull(app.WaitFor("status item: Connected"));
        app.Page("vpn/disconnect");
        Assert.NotNull(app.WaitFor("\"data\":\"Disconnected\""));

        app.Page("account/upgrade");
        app.Page("quit", null, "WebAppHost");
        Assert.NotNull(app.WaitFor("app: terminated"));
        // The log directory is expected to hold exactly the file with the failed purchase from
        // account/upgrade.
        Assert.Contains("Purchase failed", File.ReadAllText(Directory.GetFiles(Path.Combine(app.Home, "Library/Logs/Dalrotia Phantom VPN"))[0]));
    }

    [Fact]
    public void CloseQuitsTheRunningApp()
    {
        using var app = new AppHost(backend).Run();
        Assert.NotNull(app.WaitFor("window: shown"));
        // A second instance started with --close must end the first. By the time the second has
        // terminated, the first must already have done so, hence the zero wait.
        using var close = new AppHost(backend).Run("--close");
        Assert.NotNull(close.WaitFor("app: terminated"));
        Assert.NotNull(app.WaitFor("app: terminated", 0));
        Assert.Null(close.WaitFor("window: shown", 0));
    }

    [Fact]
    public void UpdateStatusAndQtSettingsAreHandledAtStart()
    {
        // The host is built without Run, so the update status file can be placed in its Home
        // before start.
        var app = new AppHost(backend);
        var status = Path.Combine(app.Home, "Library/Application Support/Dalrotia Phantom VPN/update_status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(status));
        File.WriteAllText(status, "{\"previousVersion\":\"0.9\",\"guiRunning\":true}");
        using (app.Run())
            Assert.Contains("\"Old Version\":\"0.9\"", backend.WaitFor("track: Update Finished"));
        // The status file is removed once the update has been tracked.
        Assert.False(File.Exists(status));

        // With guiRunning false, the app ends by itself without showing a window. It also moves
        // the plist settings into the JSON preferences and deletes the plist.
        File.WriteAllText(status, "{\"previousVersion\":\"0.9\",\"guiRunning\":false}");
        var plist = Path.Combine(app.Home, "Library/Preferences/com.dalrotia.Phantom VPN.plist");
        File.WriteAllText(plist, "<plist><dict><key>closeOnResignActive</key><string>false</string></dict></plist>");
        using (app.Run())
            Assert.NotNull(app.WaitFor("app: terminated"));
        // Start clears the captured output, so this checks only the second run.
        Assert.Null(app.WaitFor("window: shown", 0));
        Assert.False(File.Exists(plist));
        Assert.Contains("\"closeOnResignActive\": \"false\"", File.ReadAllText(Path.Combine(app.Home, "Library/Preferences/com.dalrotia.PhantomVPN.json")));
    }
}
