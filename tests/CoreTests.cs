/*
 * Tests the core library's container, message router, JWT check, settings flags and update-status
 * file. In place of a real page and a settings store they use the in-memory fakes. RoutedTarget
 * gives the router one member of each routable kind, and each router test drives it through
 * PageMessenger.FromPage. The assertions then compare PageMessenger.Sent with envelopes built by
 * Page.
 */
using System;
using System.IO;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using Xunit;

public interface IExported { }

[DiContainer.Export(typeof(IExported))]
public class Exported : IExported
{
    /// <summary>
    /// Counts constructions, so the test can show that the singleton was built only once. The field
    /// is static, so the expected count of 1 also depends on no other test constructing Exported.
    /// </summary>
    public static int Made;
    public Exported() { Made++; }
}

/// <summary>
/// Offers a readable and writable property, a method that takes data, an async method with a
/// result, a getter that throws, and two events. One of the events shares the route name "name"
/// with the property.
/// </summary>
public class RoutedTarget
{
    public JObject Written;

    [Routing("name")]
    public string Name { get; set; } = "first";

    [Routing("add")]
    public void Add(JObject data) => Written = data;

    [Routing("answer")]
    public System.Threading.Tasks.Task<int> Answer() => System.Threading.Tasks.Task.FromResult(42);

    [Routing("fails")]
    public string Fails => throw new InvalidOperationException("broken");

    [Routing("changed")]
    public event EventHandler<EventArgs<string>> Changed;

    [Routing("name")]
    public event EventHandler NameChanged;

    /// <summary>
    /// Changed fires before NameChanged. The events test expects the sent messages in that order,
    /// and the NameChanged message carries the property's current value.
    /// </summary>
    public void Raise() { Changed?.Invoke(this, new EventArgs<string>("new")); NameChanged?.Invoke(this, EventArgs.Empty); }
}

public class CoreTests
{
    [Fact]
    public void ExportedClassesAreRegisteredAsSingletons()
    {
        // Before anything is registered, Resolve gives null rather than throwing. Registering
        // IDisposable, which no type exports, still leaves null at the end.
        Assert.Null(DiContainer.Resolve<IDisposable>());
        var types = DiContainer.GetExportedTypes(typeof(Exported).Assembly);
        Assert.Equal(typeof(Exported), types[typeof(IExported)]);
        DiContainer.Register<IExported>(types);
        DiContainer.Register<IDisposable>(types);
        Assert.Same(DiContainer.Resolve<IExported>(), DiContainer.Resolve<IExported>());
        Assert.Equal(1, Exported.Made);
        Assert.Null(DiContainer.Resolve<IDisposable>());
    }

    /// <summary>
    /// Data is inserted as raw JSON, so string data needs its own quotes. For example, Page("name",
    /// "\"second\"") gives {"service":"Router","message":{"method":"name","data":"second"}}.
    /// </summary>
    static string Page(string method, string data = null) =>
        "{\"service\":\"Router\",\"message\":{\"method\":\"" + method + "\"" + (data == null ? "" : ",\"data\":" + data) + "}}";

    [Fact]
    public void RouterReadsWritesAndCallsRoutes()
    {
        var page = new PageMessenger();
        var target = new RoutedTarget();
        new Router(page).AddAllRoutes(new ReflectionService(target));

        page.FromPage(Page("name"));
        page.FromPage(Page("name", "\"second\""));
        page.FromPage(Page("add", "{\"host\":\"vpn\"}"));
        page.FromPage(Page("answer"));

        Assert.Equal("second", target.Name);
        Assert.Equal("vpn", (string)target.Written["host"]);
        // Only the property read and the async method produce replies. The property write and the
        // void method send nothing back.
        Assert.Equal(new[] { Page("name", "\"first\""), Page("answer", "42") }, page.Sent);
    }

    [Fact]
    public void RoutedEventsReachThePageWithTheirValue()
    {
        var page = new PageMessenger();
        var target = new RoutedTarget();
        new Router(page).AddAllRoutes(new ReflectionService(target));

        target.Raise();

        Assert.Equal(new[] { Page("changed", "\"new\""), Page("name", "\"first\"") }, page.Sent);
    }

    [Fact]
    public void UnknownRoutesOtherTextAndFailingRoutesSendNothing()
    {
        var page = new PageMessenger();
        var router = new Router(page);
        router.AddAllRoutes(new ReflectionService(new RoutedTarget()));
        // A ReflectionService over null has to be accepted without throwing or adding anything
        // that sends.
        router.AddAllRoutes(new ReflectionService(null));

        page.FromPage(Page("unknown"));
        page.FromPage("not an envelope");
        // This is a well-formed envelope, but for a different service, so the router must ignore
        // it.
        page.FromPage("{\"service\":\"WebAppHost\",\"message\":{\"method\":\"name\"}}");
        page.FromPage(Page("fails"));

        Assert.Empty(page.Sent);
    }

    /// <summary>
    /// The payload is Base64-encoded with its padding trimmed. The header and signature parts are
    /// fixed text.
    /// </summary>
    static string Jwt(string payload) =>
        "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)).TrimEnd('=') + ".c2ln";

    [Fact]
    public void OnlyAJwtWithASubjectIsRegistered()
    {
        // Only a token whose payload has a sub claim counts as registered. A payload without one,
        // text with no JWT form and an empty string all count as anonymous.
        Assert.False(JwtToken.IsAnonymousToken(Jwt("{\"sub\":\"user-1\"}")));
        Assert.True(JwtToken.IsAnonymousToken(Jwt("{\"anon\":true}")));
        Assert.True(JwtToken.IsAnonymousToken("not-a-jwt"));
        Assert.True(JwtToken.IsAnonymousToken(""));
    }

    [Fact]
    public void EulaIsShownUntilAcceptedAndAnInstallIsFreshWithoutUserSettings()
    {
        var settings = new MemorySettings();
        // An installation counts as fresh while there is no userSettings key. With no appSettings
        // stored, the check writes showEula true.
        Assert.True(AppSettings.IsFreshInstallation(settings));
        AppSettings.CheckIfEulaShouldBeDisplayed(settings);
        Assert.True((bool)JObject.Parse(settings.Values["appSettings"])["showEula"]);

        settings.Set("appSettings", "{\"eulaAccepted\":true}");
        settings.Set("userSettings", "{}");
        AppSettings.CheckIfEulaShouldBeDisplayed(settings);
        // Once eulaAccepted is stored, the check leaves appSettings exactly as it was.
        Assert.Equal("{\"eulaAccepted\":true}", settings.Values["appSettings"]);
        Assert.False(AppSettings.IsFreshInstallation(settings));
    }

    [Fact]
    public void UpdateStatusReadsAndClearsTheUpdatersFile()
    {
        // Setting HOME makes UpdateStatus look under this temp folder. The same instance reports
        // false and then true, so the file is read on each call and not once at construction.
        var home = Directory.CreateTempSubdirectory("home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        var status = new UpdateStatus(new FileFactory());
        Assert.False(status.HasUpdated());

        var file = Path.Combine(home, "Library/Application Support/Dalrotia Phantom VPN/update_status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "{\"previousVersion\":\"1.2\",\"guiRunning\":false}");
        Assert.True(status.HasUpdated());
        Assert.Equal("1.2", status.GetPreviousVersion());
        // A guiRunning value of false makes GuiWasNotRunning return true.
        Assert.True(status.GuiWasNotRunning());
        status.ClearStatus();
        Assert.False(File.Exists(file));
    }
}
