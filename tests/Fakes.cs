using System;
using System.Collections.Generic;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;

public class MemorySettings : ISettings
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public string Get(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;

    public void Set(string key, string value) => Values[key] = value;
}

public class PageMessenger : IMessenger
{
    public readonly List<string> Sent = new List<string>();

    public event EventHandler<EventArgs<string>> MessageReceived;

    public void Send(string message) => Sent.Add(message);

    public void FromPage(string text) => MessageReceived?.Invoke(this, new EventArgs<string>(text));
}
