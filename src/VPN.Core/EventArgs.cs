/*
 * Event arguments carrying one value, which Router sends on as the event's payload.
 */
using System;

namespace Dalrotia.Messaging
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            this.Value = value;
        }

        public T Value { get; }
    }
}
