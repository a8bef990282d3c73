using System.Diagnostics;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    public class WebViewer : IWebViewer
    {
        public Task Show(string url)
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return Task.CompletedTask;
        }
    }
}
