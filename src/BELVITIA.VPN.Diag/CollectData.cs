using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.VPN.Diag;
using Microsoft.FSharp.Core;
using Microsoft.Win32;

[CompilationMapping(SourceConstructFlags.Module)]
public static class CollectData
{
    internal const string productHost = "api.portal.example";

    /// <summary>
    /// An unset variable leaves the path relative to the current directory, e.g.
    /// "BELVITIA.VPN\logs".
    /// </summary>
    internal static string productDir(string variable, string folder)
    {
        return Path.Combine(Environment.GetEnvironmentVariable(variable) ?? "", "BELVITIA.VPN", folder);
    }

    /// <summary>
    /// Turns any exception into an Error of "name: message", so one failing step does not stop the
    /// others. Ok carries just the step name.
    /// </summary>
    internal static FSharpResult<string, string> tryStep(string name, Action step)
    {
        try
        {
            step();
            return FSharpResult<string, string>.NewOk(name);
        }
        catch (Exception e)
        {
            return FSharpResult<string, string>.NewError(name + ": " + e.Message);
        }
    }

    public static Task<FSharpResult<string, string>> runCommand(string name, string outputFile, string commandLine)
    {
        // Runs on the thread pool so slow network commands do not block the caller and can run
        // side by side.
        return Task.Run(() => tryStep(name, () =>
        {
            // The command line ends in ">", so the quoted file completes a redirection, e.g. /c
            // tracert api.portal.example > "dir\tracert.txt".
            string args = "/c " + commandLine + " \"" + outputFile + "\"";
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo("cmd.exe", args) { UseShellExecute = false, CreateNoWindow = true };
            RunProcess.Run("cmd.exe", args, p);
        }));
    }

    public static Task<FSharpResult<string, string>> collectTracertInfo(string dir)
    {
        return runCommand("tracert " + productHost, Path.Combine(dir, "tracert.txt"), "tracert " + productHost + " >");
    }

    public static Task<FSharpResult<string, string>> collectDNSInfo(string dir)
    {
        return runCommand("nslookup " + productHost, Path.Combine(dir, "nslookup.txt"), "nslookup " + productHost + " >");
    }

    public static FSharpResult<string, string> vpnFileInfo(string name, string dir)
    {
        return tryStep(name, () =>
        {
            FileDataFormat.VpnFileCollection collection = new FileDataFormat.VpnFileCollection();
            // Lists every file in the application's own folder, not only its assemblies.
            collection.vpnFiles = Directory.EnumerateFiles(AppContext.BaseDirectory)
                .Select(file => new FileDataFormat.VpnFileInfo { info = FileVersionInfo.GetVersionInfo(file) })
                .ToArray();
            File.WriteAllLines(Path.Combine(dir, "vpnFileInfo.txt"),
                ((FileDataFormat.VpnFileInfo[])collection.vpnFiles).Select(file => file.info.ToString()));
        });
    }

    public static FSharpResult<string, string> vpnRegistrySettings(string name, string dir)
    {
        return tryStep(name, () =>
        {
            // OpenSubKey gives null when the key is absent. The resulting exception becomes this
            // step's Error.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BELVITIA\VPN"))
            {
                File.WriteAllLines(Path.Combine(dir, "registry.txt"),
                    key.GetValueNames().Select(value => value + " = " + key.GetValue(value)));
            }
        });
    }

    internal static FSharpResult<string, string> copyFiles(string name, string source, string dir)
    {
        return tryStep(name, () =>
        {
            // Copies only top-level files and overwrites earlier copies. A missing source folder
            // throws, which is reported as this step's Error.
            foreach (string file in Directory.EnumerateFiles(source))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        });
    }

    public static FSharpResult<string, string> vpnConfigFiles(string name, string dir)
    {
        return copyFiles(name, productDir("ProgramData", "config"), dir);
    }

    public static FSharpResult<string, string> vpnSettingsFiles(string name, string dir)
    {
        return copyFiles(name, productDir("LOCALAPPDATA", "settings"), dir);
    }

    public static FSharpResult<string, string> logFiles(string name, string dir)
    {
        return copyFiles(name, productDir("ProgramData", "logs"), dir);
    }
}
