/*
 * Typed calls for the device status sync and the login-link and token flows, each returning the
 * server's reply message. Close ends the channel and Dispose releases it.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.VPN.OeConnector;

namespace Dalrotia.VPN.OeConnector
{
    public interface IOeMessenger : IDisposable
    {
        Task<OeMessage> SyncStatus();

        Task<OeMessage> RequestGenerateOtlu(string section);
        Task<OeMessage> RequestGenerateAdlu(string section = "login");
        Task<OeMessage> PollForToken(string loginToken);
        Task<OeMessage> LoginWithToken(string token);
        void Close();
    }
}
