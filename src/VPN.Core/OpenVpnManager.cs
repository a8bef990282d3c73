using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotia.VPN.Core
{
    public interface ISocket : IDisposable
    {
        Task Connect(string host, int port);
        Task<string> ReadLine();
        Task WriteLine(string line);
    }

    // A line connection over TCP, to OpenVPN's management interface.
    public class SocketWrapper : ISocket
    {
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;

        public async Task Connect(string host, int port)
        {
            // Any earlier client is dropped so that Connect can be retried on the same wrapper.
            this.client?.Dispose();
            this.client = new TcpClient();
            await this.client.ConnectAsync(host, port);
            this.reader = new StreamReader(this.client.GetStream());
            // AutoFlush sends each management command at once. The "\n" line ends are what the
            // management interface reads.
            this.writer = new StreamWriter(this.client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        public Task<string> ReadLine()
        {
            return this.reader.ReadLineAsync();
        }

        public Task WriteLine(string line)
        {
            return this.writer.WriteLineAsync(line);
        }

        public void Dispose()
        {
            this.client?.Dispose();
        }
    }

    // The desktop VPN: Debian's openvpn with the product's profile, driven over its management interface.
    public class OpenVpnManager : IVpnConnector
    {
        private readonly ISocket socket;
        private readonly FileFactory fileFactory;
        private Process process;

        public OpenVpnManager(ISocket socket, FileFactory fileFactory)
        {
            this.socket = socket;
            this.fileFactory = fileFactory;
        }

        public VpnStatus Status { get; private set; } = VpnStatus.Disconnected;

        public event EventHandler<EventArgs> StateChanged;

        public async Task Connect(RegionConnectionSettings connectionSettings, string user, string password)
        {
            this.SetStatus(VpnStatus.Connecting);
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Dalrotia Phantom VPN");
                var credentials = Path.Combine(folder, "credentials.txt");
                var profile = Path.Combine(folder, "dalrotia.ovpn");
                // Port 0 lets the OS pick a free loopback port. The listener is stopped so openvpn
                // can bind that port itself.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                // auth-user-pass reads the user name and password from two lines.
                this.fileFactory.WriteAllText(credentials, $"{user}\n{password}\n");
                // The bundled profile plus these directives. management-hold keeps openvpn idle
                // until "hold release" is sent.
                this.fileFactory.WriteAllText(profile, this.fileFactory.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "openvpn.ovpn")) +
                    $"\nremote {connectionSettings.Host}\nauth-user-pass \"{credentials}\"\nmanagement 127.0.0.1 {port}\nmanagement-hold\nlog \"{Path.Combine(folder, "openvpn.log")}\"\n");

                this.process = Process.Start(new ProcessStartInfo("openvpn", $"--config \"{profile}\"") { UseShellExecute = false });
                this.process.EnableRaisingEvents = true;
                // Any exit, expected or not, ends in Disconnected.
                this.process.Exited += (sender, e) => this.SetStatus(VpnStatus.Disconnected);

                // Up to 50 retries 100 ms apart (about 5 s) while openvpn is alive. After that,
                // the SocketException reaches the catch below.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        await this.socket.Connect("127.0.0.1", port);
                        break;
                    }
                    catch (SocketException) when (attempt < 50 && !this.process.HasExited)
                    {
                        await Task.Delay(100);
                    }
                }
                // State notifications are switched on before the hold is released, so no state
                // change is missed.
                await this.socket.WriteLine("state on");
                await this.socket.WriteLine("hold release");
                // Reads in the background. Connect returns while the status is still Connecting.
                this.ReadStates().CatchAll();
            }
            catch (Exception e)
            {
                Log.Error(e, "OpenVPN did not start");
                // Kills a partly started openvpn before reporting Disconnected.
                if (this.process != null && !this.process.HasExited)
                {
                    this.process.Kill();
                    await this.process.WaitForExitAsync();
                }
                this.SetStatus(VpnStatus.Disconnected);
            }
        }

        public async Task Disconnect()
        {
            // Nothing to stop if openvpn never started or has already exited.
            if (this.process == null || this.process.HasExited)
            {
                return;
            }

            this.SetStatus(VpnStatus.Disconnecting);
            await this.socket.WriteLine("signal SIGTERM");
            await this.process.WaitForExitAsync();
            this.SetStatus(VpnStatus.Disconnected);
        }

        // Management lines such as ">STATE:1700000000,CONNECTED,SUCCESS,10.8.0.6,127.0.0.1".
        private async Task ReadStates()
        {
            string line;
            // null at end of stream ends the loop.
            while ((line = await this.socket.ReadLine()) != null)
            {
                if (line.StartsWith(">STATE:"))
                {
                    var state = line.Split(',')[1];
                    // Field 1 is the state name. CONNECTED maps to Connected, EXITING to
                    // Disconnected, and anything else to Connecting.
                    this.SetStatus(state == "CONNECTED" ? VpnStatus.Connected : state == "EXITING" ? VpnStatus.Disconnected : VpnStatus.Connecting);
                }
            }
        }

        private void SetStatus(VpnStatus status)
        {
            // Raises StateChanged only on a real change. This is also called from the process's
            // Exited handler.
            if (this.Status == status)
            {
                return;
            }
            this.Status = status;
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
