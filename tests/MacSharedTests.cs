/*
 * Tests the macOS shared library against the real AppKit, NetworkExtension, Security and
 * user-defaults APIs. Before each test, the constructor points HOME at one shared temp folder,
 * initializes NSApplication and registers a Settings instance as ISettings. The tests cover the
 * order of VPN states and the tunnel profile, stable device IDs, settings observers, settings
 * migration from a plist, the login launch agent and a purchase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.OSX;
using Foundation;
using NetworkExtension;
using Security;
using Xunit;

public class MacSharedTests
{
    /// <summary>
    /// Static, so every test shares this folder, even though the constructor runs again for each
    /// test.
    /// </summary>
    static readonly string home = Directory.CreateTempSubdirectory("mac").FullName;

    public MacSharedTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        NSApplication.Init();
        DiContainer.SetInstance<ISettings>(new Settings());
    }

    [Fact]
    public async Task MacVpnConnectorConnectsUpdatesItsProfileAndDisconnects()
    {
        var vpn = new MacVpnConnector();
        var states = new List<VpnStatus>();
        // Records the connector's Status at each event, not anything from the event arguments.
        vpn.StateChanged += (s, e) => states.Add(vpn.Status);

        await vpn.Connect(new RegionConnectionSettings { Host = "de.vpn.example" }, "device", "token");
        // State changes come in asynchronously, so the test waits up to 2 s for two of them. If
        // that times out, the following Equal assertion reports the failure.
        SpinWait.SpinUntil(() => states.Count == 2, 2000);
        Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Connected }, states);
        Assert.Equal("de.vpn.example", NEVpnManager.SharedManager.ProtocolConfiguration.ServerAddress);
        // Connect has to leave a generic-password keychain item under this service name. Only its
        // presence is checked.
        SecKeyChain.QueryAsData(new SecRecord(SecKind.GenericPassword) { Service = "Dalrotia Phantom VPN" }, true, out var found);
        Assert.Equal(SecStatusCode.Success, found);

        await vpn.Connect(new RegionConnectionSettings { Host = "us.vpn.example" }, "device", "token2");
        SpinWait.SpinUntil(() => states.Count == 4, 2000);
        var profile = (NEVpnProtocolIke2)NEVpnManager.SharedManager.ProtocolConfiguration;
        Assert.Equal("us.vpn.example", profile.ServerAddress);
        // A second Connect reconfigures the same shared profile, and the identifier combines the
        // device ID with the new token.
        Assert.Equal("device:token2@gateway.example", profile.LocalIdentifier);

        states.Clear();
        await vpn.Disconnect();
        SpinWait.SpinUntil(() => states.Count == 2, 2000);
        Assert.Equal(new[] { VpnStatus.Disconnecting, VpnStatus.Disconnected }, states);
    }

    [Fact]
    public async Task ARefusedTunnelThrows()
    {
        // An empty host makes the tunnel start fail, and the exception message begins with this
        // prefix.
        var error = await Assert.ThrowsAsync<Exception>(() => new MacVpnConnector().Connect(new RegionConnectionSettings { Host = "" }, "device", "token"));
        Assert.StartsWith("Failed to start Vpn Tunnel. NSError:", error.Message);
    }

    [Fact]
    public void ApplicationIdsStayTheSameAndDiffer()
    {
        var ids = new MacVpnApplicationIds();
        // DeviceId is 40 lowercase hex characters. It must differ from TrackingId, and both must
        // stay the same across new instances.
        Assert.Matches("^[0-9a-f]{40}$", ids.DeviceId);
        Assert.NotEqual(ids.DeviceId, ids.TrackingId);
        Assert.Equal(ids.DeviceId, new MacVpnApplicationIds().DeviceId);
        Assert.Equal(ids.TrackingId, new MacVpnApplicationIds().TrackingId);
    }

    [Fact]
    public void SettingsKeepValuesAndCallObservers()
    {
        var changes = 0;
        // The observer watches only the OAuth key, so writing "other" must not add to the count of
        // 1.
        using (NSUserDefaults.StandardUserDefaults.AddObserver("OAuth", NSKeyValueObservingOptions.New, change => changes++))
        {
            new Settings().Set("OAuth", "{}");
            new Settings().Set("other", "1");
        }
        Assert.Equal("{}", new Settings().Get("OAuth", ""));
        Assert.Equal("none", new Settings().Get("missing", "none"));
        Assert.Equal(1, changes);
    }

    [Fact]
    public void QtSettingsAreMovedAndTheirFileRemoved()
    {
        var plist = Path.Combine(home, "Library/Preferences/com.dalrotia.Phantom VPN.plist");
        Directory.CreateDirectory(Path.GetDirectoryName(plist));
        // This plist holds one string value and one integer value.
        File.WriteAllText(plist, "<plist><dict><key>oe_token</key><string>qt-token</string><key>count</key><integer>3</integer></dict></plist>");
        var migrator = new QtSettingsMigrator();

        Assert.True(migrator.QtSettingsAvailable());
        migrator.MigrateSettings();

        Assert.Equal("qt-token", new Settings().Get("oe_token", ""));
        // After migration the string value is kept, the integer is not copied over, and the plist
        // is gone, so QtSettingsAvailable reports false.
        Assert.Equal("", new Settings().Get("count", ""));
        Assert.False(migrator.QtSettingsAvailable());
    }

    [Fact]
    public void StartAtLoginWritesAndRemovesTheLaunchAgent()
    {
        var agent = Path.Combine(home, "Library/LaunchAgents/com.dalrotia.PhantomVPN.plist");
        // Setting StartAtLogin writes a launch agent that passes --hidden. A fresh instance reads
        // true, so the state lives on disk and not in the object.
        new UserSettings().StartAtLogin = true;
        Assert.Contains("<string>--hidden</string>", File.ReadAllText(agent));
        Assert.True(new UserSettings().StartAtLogin);
        new UserSettings().StartAtLogin = false;
        Assert.False(File.Exists(agent));
    }

    [Fact]
    public async Task APurchaseEndsUnpaid()
    {
        await new InAppPurchase().Purchase();
        // Once the purchase finishes, no transaction value is stored.
        Assert.Equal("", new Settings().Get("oe_transaction", ""));
    }
}
