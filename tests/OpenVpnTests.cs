/*
 * Tests OpenVpnManager, which starts an openvpn program found through PATH and follows it through
 * a management socket. Manager writes a shell script named openvpn into a new temp folder at the
 * front of PATH, and records the manager's Status each time StateChanged fires. ScriptedSocket
 * supplies the management replies and keeps the commands the manager wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Xunit;

public class OpenVpnTests
{
    static readonly string systemPath = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// xUnit creates a new class instance for each test, so this list starts empty in every test.
    /// </summary>
    readonly List<VpnStatus> states = new List<VpnStatus>();

    public OpenVpnTests()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("openvpn").FullName);
    }

    OpenVpnManager Manager(ISocket socket, string openvpnScript)
    {
        var bin = Directory.CreateTempSubdirectory("bin").FullName;
        if (openvpnScript != null)
        {
            // The script is made readable and executable. When the script is null, no openvpn is
            // written and PATH is cut down to the temp folder plus /usr/bin and /bin.
            File.WriteAllText(Path.Combine(bin, "openvpn"), "#!/bin/sh\n" + openvpnScript + "\n");
            File.SetUnixFileMode(Path.Combine(bin, "openvpn"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", bin + ":" + (openvpnScript == null ? "/usr/bin:/bin" : systemPath));
        var vpn = new OpenVpnManager(socket, new FileFactory());
        vpn.StateChanged += (s, e) => states.Add(vpn.Status);
        return vpn;
    }

    [Fact]
    public async Task ManagementStatesBecomeVpnStatuses()
    {
        // A banner, the acknowledgement of state notifications, then three STATE lines. These must
        // map in turn to Connecting, Connected and Disconnected.
        var socket = new ScriptedSocket(">INFO:OpenVPN Management Interface", "SUCCESS: real-time state notification set to ON",
            ">STATE:1,WAIT,,,", ">STATE:2,CONNECTED,SUCCESS,10.8.0.6,127.0.0.1", ">STATE:3,EXITING,SIGTERM,,");
        var vpn = Manager(socket, "exec sleep 2");

        await vpn.Connect(new RegionConnectionSettings { Host = "vpn.example" }, "device", "token");
        Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Connected, VpnStatus.Disconnected }, states);
        // The manager turns state notifications on, then releases the hold.
        Assert.Equal(new[] { "state on", "hold release" }, socket.Written);
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Application Support/Dalrotia Phantom VPN");
        // The credentials file holds the device and the token on separate lines, and the config
        // has a remote line for the host.
        Assert.Equal("device\ntoken\n", File.ReadAllText(Path.Combine(folder, "credentials.txt")));
        Assert.Contains("remote vpn.example\n", File.ReadAllText(Path.Combine(folder, "dalrotia.ovpn")));

        states.Clear();
        await vpn.Disconnect();
        // Disconnect must send a SIGTERM signal command as its last line.
        Assert.Equal("signal SIGTERM", socket.Written[^1]);
        Assert.Equal(new[] { VpnStatus.Disconnecting, VpnStatus.Disconnected }, states);
    }

    [Fact]
    public async Task AStartWithoutOpenVpnOrItsManagementEndsDisconnected()
    {
        // With no openvpn program available, Connect goes from Connecting to Disconnected.
        await Manager(new ScriptedSocket(), null).Connect(new RegionConnectionSettings { Host = "vpn.example" }, "device", "token");
        Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Disconnected }, states);

        states.Clear();
        // A real socket paired with an openvpn that only sleeps gets no management answers.
        // Connect still ends Disconnected, and a later Disconnect leaves it that way.
        var vpn = Manager(new SocketWrapper(), "exec sleep 30");
        await vpn.Connect(new RegionConnectionSettings { Host = "vpn.example" }, "device", "token");
        Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Disconnected }, states);
        await vpn.Disconnect();
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
    }
}
