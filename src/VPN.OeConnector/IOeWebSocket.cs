/*
 * A request/reply channel: send one message and await the reply that matches it.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.OeConnector
{
    public interface IOeWebSocket : IDisposable
    {
        Task<OeMessage> Request(OeMessage request);
        void Close();
    }
}
