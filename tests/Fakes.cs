/*
 * In-memory versions of the settings, page-messenger and socket interfaces, so tests can drive
 * core code without storage, a page or a network. Each fake keeps what the code under test wrote
 * in a public collection for the assertions.
 */
using System;
using System.Collections.Generic;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;

public class MemorySettings : ISettings
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    /// <summary>
    /// A missing key gives defaultValue, and Set overwrites any earlier value.
    /// </summary>
    public string Get(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;

    public void Set(string key, string value) => Values[key] = value;
}

public class PageMessenger : IMessenger
{
    /// <summary>
    /// Holds every message the code under test sends to the page, in order.
    /// </summary>
    public readonly List<string> Sent = new List<string>();

    public event EventHandler<EventArgs<string>> MessageReceived;

    public void Send(string message) => Sent.Add(message);

    /// <summary>
    /// Raises MessageReceived as if the page had sent text.
    /// </summary>
    public void FromPage(string text) => MessageReceived?.Invoke(this, new EventArgs<string>(text));
}

public class ScriptedSocket : ISocket
{
    private readonly Queue<string> lines;
    public readonly List<string> Written = new List<string>();

    public ScriptedSocket(params string[] lines) => this.lines = new Queue<string>(lines);

    public System.Threading.Tasks.Task Connect(string host, int port) => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Hands out the scripted lines in order, then null, which signals end of stream.
    /// </summary>
    public System.Threading.Tasks.Task<string> ReadLine() => System.Threading.Tasks.Task.FromResult(lines.Count > 0 ? lines.Dequeue() : null);

    public System.Threading.Tasks.Task WriteLine(string line)
    {
        Written.Add(line);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public void Dispose() { }
}
