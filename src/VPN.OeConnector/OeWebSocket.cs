/*
 * Turns an event-driven websocket into one-at-a-time request/reply calls. Request takes the lock,
 * records the command as requestId, and sends; Send connects lazily. It then polls the shared
 * response field, which OnMessage fills from the socket's event. OnMessage keeps a reply only
 * while a request is pending. The finally block clears response and requestId before releasing the
 * lock, so a reply that arrives between requests is ignored.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.OeConnector;
using Serilog;

namespace Dalrotia.VPN.OeConnector
{
    public sealed class OeWebSocket : IOeWebSocket
    {
        private IWebSocket webSocket;
        private string requestId;
        private string url;

        private OeMessage response;
        private readonly SemaphoreSlim requestLock = new SemaphoreSlim(1);

        public OeWebSocket(string url, IWebSocket webSocket)
        {
            this.url = url;
            this.webSocket = webSocket;
        }

        public async Task<OeMessage> Request(OeMessage request)
        {
            // One request at a time: a later one waits for the one before it.
            await requestLock.WaitAsync();
            try
            {
                if (!string.IsNullOrEmpty(requestId))
                {
                    throw new Exception("Only one request possible.");
                }

                // The command serves as the correlation key: OnMessage accepts a Response whose
                // command starts with it.
                requestId = request.Command;

                await this.Send(request.ToString());
                return await WaitForResponse();
            }
            finally
            {
                EndWaitForResponse();
                requestLock.Release();
            }
        }

        public async Task Send(string message)
        {
            // The socket connects on first use or whenever its status is Disconnected, and
            // OnMessage is subscribed right after so that replies reach this object.
            if (this.webSocket.Status == WsStatus.Disconnected)
            {
                await this.webSocket.Connect(this.url);
                this.webSocket.OnMessage += OnMessage;
            }

            Log.Debug($"Oe-Send: {message?.Length ?? 0} characters");
            await this.webSocket.Send(message);
        }

        public void Close()
        {
            Log.Debug("Websocket closed");
            // The close task is not awaited, so Close returns before the socket has finished
            // closing.
            this.webSocket.Close().CatchAll();
        }

        private async Task<OeMessage> WaitForResponse(int timeout = 2000)
        {
            var startTime = Environment.TickCount;
            // Polls every 20 ms for up to 2000 ms, about 100 checks. The int subtraction stays
            // correct when TickCount wraps, because arithmetic is unchecked by default.
            while (Environment.TickCount - startTime < timeout)
            {
                if (response != null)
                {
                    return response;
                }

                await Task.Delay(20);
            }

            Log.Warning("Oe-Received: timeout waiting for response");
            
            // On timeout the caller gets a failed response built from the pending command rather
            // than an exception.
            return OeMessage.CreateFailedResponse(requestId);
        }

        private void EndWaitForResponse()
        {
            response = null;
            requestId = string.Empty;
        }

        private void OnMessage(object sender, EventArgs<string> msg)
        {
            Log.Debug($"Oe-Received: {msg.Value?.Length ?? 0} characters");
            var oeMessage = OeMessage.FromString(msg.Value);
            if (!string.IsNullOrEmpty(requestId) && oeMessage.Type == OeMessageType.Response)
            {
                // Error responses are taken even when their command does not match, so a failure
                // ends the wait early instead of running to the timeout.
                if (oeMessage.Command.StartsWith(requestId) || oeMessage.IsErrorResponse())
                {
                    response = oeMessage;
                }
            }
        }

        public bool IsOpen()
        {
            return this.webSocket != null;
        }

        public void Dispose()
        {
            // Closes before disposing, and disposes the socket only if it implements IDisposable.
            Close();
            if (this.webSocket is IDisposable)
            {
                ((IDisposable)this.webSocket).Dispose();
            }
        }
    }
}
