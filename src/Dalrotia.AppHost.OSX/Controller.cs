/*
 * Bridges the web page's JavaScript and the native host: the page calls the exported selectors to
 * log, send messages and register a callback. Incoming messages are raised as MessageReceived and,
 * when addressed to "WebAppHost", handed to ViewController.HandleMessage. Outgoing messages go
 * through the registered JavaScript callback and are queued until the page registers it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using AppKit;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared;
using Dalrotia.VPN.Shared.OSX;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using WebKit;

namespace Dalrotia.AppHost.OSX
{
    public class ScriptingObject : NSObject, IMessenger
    {
        private WebScriptObject messageCallback;

        private List<string> unsentMessages = new List<string>();

        public event EventHandler<EventArgs<string>> MessageReceived;
        public event EventHandler ConnectionReestablished;

        public ViewController ViewController { get; set; }

        /// <summary>
        /// Only these four selectors can be called from JavaScript, and every other method stays
        /// hidden from the page.
        /// </summary>
        [Export ("isSelectorExcludedFromWebScript:")]
        public static bool IsSelectorExcludedFromWebScript (ObjCRuntime.Selector aSelector) {
            if (aSelector.Name == "SendMessage:")
                return false;

            if (aSelector.Name == "Trace:")
                return false;

            if (aSelector.Name == "RegisterMessageCallback:")
                return false;

            if (aSelector.Name == "RegisterOnClose:")
                return false;

            return true;
        }

        [Export("Trace:")]
        public void Trace(NSString message)
        {
            Log.Debug("WebGui: " + message);
        }

        [Export("SendMessage:")]
        public void SendMessage(NSString message)
        {
            // Subscribers get every raw message, including ones whose envelope carries no message.
            MessageReceived?.Invoke(this, new EventArgs<string>(message.ToString()));

            Envelope envelope = Envelope.Unpack((string)message);

            if (envelope.Message is null)
                return;

            if (envelope.ServiceName == "WebAppHost")
            {
                ViewController.HandleMessage(envelope.Message);
            }
        }

        [Export("RegisterMessageCallback:")]
        public void RegisterMessageCallback(NSObject callback)
        {
            // On the main thread, this flushes in send order anything sent before the page
            // registered its callback.
            messageCallback = (WebScriptObject)callback;

            InvokeOnMainThread(() =>
            {
                foreach (var unsentMessage in unsentMessages)
                {
                    SendToWebView(unsentMessage);
                }

                unsentMessages.Clear();
            });
        }

        public void SendToWebView(string message)
        {
            // Until the page registers its callback, messages are kept in order for
            // RegisterMessageCallback to deliver.
            if (messageCallback == null)
            {
                Log.Debug($"Queuing message for WebGui: {message}");
                unsentMessages.Add(message);
                return;
            }

            NSObject[] parameters = { new NSString(message) };
            messageCallback.CallWebScriptMethod("call", parameters);
        }

        [Export("RegisterOnClose:")]
        public void RegisterOnClose(NSObject closeCallback)
        {
        }

        public void Send(string message)
        {
            // Callers on any thread go through here so the page callback is always invoked on the
            // main thread.
            InvokeOnMainThread(() => SendToWebView(message));
        }
    }
}
