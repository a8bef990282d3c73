/*
 * Starts a helper process for tests and keeps every line it prints, so a test can poll that output
 * for a line containing some text. Backend picks a free loopback port, launches the server DLL
 * with dotnet on that port, and blocks until the server reports that it is listening. Dispose
 * kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A program that a test starts, and what it prints.
public class Started : IDisposable
{
    /// <summary>
    /// Four directory levels above the build output folder.
    /// </summary>
    public static readonly string Repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    protected Process process;
    private readonly List<string> lines = new List<string>();

    protected void Start(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = true;
        // Lines from any earlier run are dropped, so WaitFor sees only this process's output. The
        // lock is needed because the output handler adds lines from another thread.
        lock (lines) lines.Clear();
        process = Process.Start(start);
        // The handler is attached before BeginOutputReadLine, so no line is missed. At end of
        // stream e.Data is null, which is why WaitFor skips null entries.
        process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>
    /// Checks every 100 ms and returns the latest line that contains text. It returns null once
    /// seconds * 10 checks have failed, which is about 10 s for the default. A match printed
    /// earlier still counts, because lines stay stored until the next Start.
    /// </summary>
    public string WaitFor(string text, int seconds = 10)
    {
        for (var waited = 0; ; waited++)
        {
            lock (lines)
            {
                var line = lines.LastOrDefault(l => l != null && l.Contains(text));
                if (line != null || waited >= seconds * 10)
                    return line;
            }
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
    }
}

// Starts the OE backend stand-in on a free port of 127.0.0.1.
public sealed class Backend : Started
{
    public Backend()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped again straight away, so
        // the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // Replacing the tests output folder with the server's output folder keeps the same
        // configuration and framework subfolders.
        var dll = AppContext.BaseDirectory.Replace("/tests/bin/", "/stubs/OeBackend/bin/") + "OeBackend.dll";
        Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --PollTimeout 3 --ExpiresIn 3"));
        WaitFor("Now listening");
    }

    public string Url { get; }

    public string WebSocketUrl => Url.Replace("http:", "ws:") + "ws";
}
