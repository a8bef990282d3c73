/*
 * Text channel to the page: Router sends packed envelopes and handles incoming ones from
 * MessageReceived.
 */
using System;

namespace Dalrotia.Messaging
{
    public interface IMessenger
    {
        event EventHandler<EventArgs<string>> MessageReceived;
        void Send(string message);
    }
}
