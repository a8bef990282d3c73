/*
 * Gathers diagnostic output into a working folder under the local application data directory and
 * then archives it. collectDiagnostics clears that folder, optionally saves a user message taken
 * from the arguments, and starts the network commands and the dxdiag query as tasks. It then runs
 * the file and registry collectors one after another and waits on the OS query, falling back to
 * msinfo32 when no osinfo.xml was written. After waiting on the network tasks it archives and
 * clears the folder. main wraps the run so that an error still archives the collected files to the
 * desktop and returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;

public static partial class Program {
    public static string historyDir { get; } = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                                                            "BELVITIA.VPN.Diag", "archive");
    public static string workingDir { get; } = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                                                            "BELVITIA.VPN.Diag", "working");

    /// <summary>
    /// The report sits inside workingDir, so cleanDir removes it along with the other collected
    /// files.
    /// </summary>
    public static string reportFile { get; } = Path.Combine(workingDir, "report.json");

    /// <summary>
    /// The quoted parts of the format are literal text, so only the date and time fields vary
    /// between names.
    /// </summary>
    public static string desktopFilePath(DateTime timestamp) {
        return Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
          timestamp.ToString("'Dalrotia.VPN.'yyyy.MM.dd-hh.mm.ss'.zip'"));
    }

    /// <summary>
    /// Only files at the top level are deleted; subfolders and their contents stay. The parameter
    /// shadows the workingDir property.
    /// </summary>
    public static void cleanDir(string workingDir) {
        foreach (var file in Directory.EnumerateFiles(workingDir))
            File.Delete(file);
    }

    /// <summary>
    /// Builds an F# "%A" format at runtime, giving F#'s structured text for any value, including
    /// Result cases.
    /// </summary>
    private static string formatValue<T>(T value) {
        return ExtraTopLevelOperators.PrintFormatToString(
            new PrintfFormat<FSharpFunc<T, string>, Unit, string, string, T>("%A")).Invoke(value);
    }

    /// <summary>
    /// The whole Result is printed first; on success the string value is passed as is, while an
    /// error value goes through formatValue.
    /// </summary>
    internal static void reportResult<T>(FSharpResult<string, T> result) {
        Console.WriteLine("Result " + formatValue(result));
        if (result.IsError) {
            reportInfo("Error " + formatValue(result.ErrorValue));
            return;
        }
        reportInfo("Success " + result.ResultValue);
    }

    /// <summary>
    /// Only the Error text is prefixed; an Ok result passes through unchanged.
    /// </summary>
    private static FSharpResult<string, string> osInfoError(FSharpResult<string, string> result) {
        return ResultModule.MapError(
            FSharpFunc<string, string>.FromConverter(err => "collect OS info \n\terror:\n " + formatValue(err)),
            result);
    }

    public static int collectDiagnostics(string[] commandLineArguments) {
        // prepare
        Directory.CreateDirectory(historyDir);
        Directory.CreateDirectory(workingDir);
        cleanDir(workingDir);
        reportInfo("cleaned working dir");

        string destpath;
        string message = null;
        // With no arguments the archive goes to the desktop under a UTC timestamp, and with one it
        // is that name under historyDir. With two or more, the second is Base64 of UTF-16 text
        // kept as the message, and the rest are ignored. Invalid Base64 throws FormatException,
        // which ends up in main's error path.
        if (commandLineArguments.Length == 0) {
            destpath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                DateTime.UtcNow.ToString("'Dalrotia.VPN.'yyyy.MM.dd-hh.mm.ss'.zip'"));
        } else if (commandLineArguments.Length == 1) {
            destpath = Path.Combine(historyDir, commandLineArguments[0]);
        } else {
            destpath = Path.Combine(historyDir, commandLineArguments[0]);
            var userArg = Convert.FromBase64String(commandLineArguments[1]);
            message = System.Text.Encoding.Unicode.GetString(userArg);
        }

        if (message != null) {
            reportInfo("writing userSelection.json");
            var messagefile = Path.Combine(workingDir, "userSelection.txt");
            File.WriteAllText(messagefile, message);
        } else {
            reportInfo("no extra data argument given");
        }

        // run commands
        reportInfo("collect network diagnostics");
        // ToList forces the Select, so every network collector starts now and runs while the later
        // steps proceed.
        var networkTasks = new List<Func<string, Task<FSharpResult<string, string>>>> {
            CollectData.collectTracertInfo,
            CollectData.collectDNSInfo,
            dir => CollectData.runCommand("ipconfig all", Path.Combine(dir, "ipconfig.txt"), "ipconfig /all >"),
            dir => CollectData.runCommand("route print", Path.Combine(dir, "routeinfo.txt"), "route print >")
        }.Select(task => task(workingDir)).ToList();

        reportInfo("collect OS info");
        var xmlTask = CollectData.runCommand("OS dxdiag", Path.Combine(workingDir, "osinfo.xml"), "dxdiag.exe /whql:off /dontskip /x");

        reportInfo("collecting diagnostics");
        var vpn_tasks = new List<Func<string, FSharpResult<string, string>>> {
            dir => CollectData.vpnFileInfo("Read vpn file versions", dir),
            dir => CollectData.vpnRegistrySettings("Read registry Settings", dir),
            dir => CollectData.vpnConfigFiles("Collect config files", dir),
            dir => CollectData.vpnSettingsFiles("Collect settings files", dir),
            dir => CollectData.logFiles("Collect log files", dir)
        };

        // These collectors are synchronous and run in list order.
        foreach (var getTask in vpn_tasks) {
            var result = getTask(workingDir);
            reportResult(result);
        }
        reportInfo("finished collecting information from files");

        var xmlResult = xmlTask.GetAwaiter().GetResult();
        reportResult(osInfoError(xmlResult));

        // The fallback depends on whether the file exists, not on xmlResult, so a failed dxdiag
        // that still left a file skips msinfo32.
        if (!File.Exists(Path.Combine(workingDir, "osinfo.xml"))) {
            reportInfo("collect OS info fallback to msinfo");
            var msinfoResult = CollectData.runCommand("OS msinfo32", Path.Combine(workingDir, "msinfo32.xml"), "msinfo32 /nfo")
                                          .GetAwaiter().GetResult();
            reportResult(osInfoError(msinfoResult));
        }

        var networkResults = networkTasks.Select(task => task.GetAwaiter().GetResult()).ToList();
        foreach (var result in networkResults)
            reportResult(result);

        reportInfo("creating archive");
        // The archive is written before the working folder is cleared, since cleaning deletes its
        // inputs.
        archive(destpath);
        cleanDir(workingDir);
        return 0;
    }

    public static int main(string[] argv) {
        var outcome = Result.tryFromCall(FSharpFunc<Unit, int>.FromConverter(_ => collectDiagnostics(argv)));
        if (outcome.IsError) {
            reportInfo("Error occured in collectDiagnostics");
            reportInfo(formatValue(outcome.ErrorValue));
            var timestamp = DateTime.UtcNow;
            var path = desktopFilePath(timestamp);
            // The path passed on the command line is ignored here; the archive is named from the
            // current UTC time on the desktop.
            archive(path);
            cleanDir(workingDir);
            return 1;
        }
        return outcome.ResultValue;
    }

    private static int Main(string[] args) {
        return main(args);
    }
}
