using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    public class WebSocketOsx : IWebSocket
    {
        ClientWebSocket socket;

        public WsStatus Status => socket?.State == WebSocketState.Open ? WsStatus.Connected : WsStatus.Disconnected;

        public event EventHandler<EventArgs<string>> OnMessage;

        public async Task Connect(string url)
        {
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            Receive(socket).CatchAll();
        }

        public Task Send(string message)
        {
            return socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        // The socket counts as disconnected at once, so that the next request connects anew.
        public Task Close()
        {
            var closing = socket;
            socket = null;
            return closing.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }

        async Task Receive(ClientWebSocket webSocket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (webSocket.State == WebSocketState.Open)
            {
                var result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    OnMessage?.Invoke(this, new EventArgs<string>(Encoding.UTF8.GetString(message.ToArray())));
                    message.SetLength(0);
                }
            }
        }
    }
}
