/*
 * Points Serilog's global logger, from Debug level up, at the named file in the user's
 * Library/Logs app folder; until Initialize runs, Log calls write nowhere.
 */
using System;
using System.IO;
using Serilog;

namespace Dalrotia.VPN.Core
{
    public static class Logger
    {
        public static void Initialize(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "Dalrotia Phantom VPN");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(folder, fileName))
                .CreateLogger();
        }
    }
}
