/*
 * Runs the diagnostics Program.main inside the test process, with LOCALAPPDATA, ProgramData, HOME
 * and PATH pointing at temp or stub folders. It then opens the archive the run produced and checks
 * its entries and the report.json log. The static constructor seeds a VPN config file that the run
 * is expected to copy. Test parallelization is turned off because the tests change environment
 * variables, which are shared by the whole process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DiagTests
{
    static readonly string root = Directory.CreateTempSubdirectory("diag").FullName;
    /// <summary>
    /// This folder holds fake system commands and is put ahead of the real PATH when needed.
    /// </summary>
    static readonly string stubsPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/windows"));
    static readonly string systemPath = Environment.GetEnvironmentVariable("PATH");

    static DiagTests()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("ProgramData", Path.Combine(root, "data"));
        Directory.CreateDirectory(Path.Combine(root, "data/BELVITIA.VPN/config"));
        File.WriteAllText(Path.Combine(root, "data/BELVITIA.VPN/config/vpn.ovpn"), "remote vpn");
    }

    /// <summary>
    /// The first argument names the archive, which is then opened from Program.historyDir. The
    /// caller must dispose it.
    /// </summary>
    static ZipArchive Run(string name, params string[] args)
    {
        Assert.Equal(0, Program.main(new[] { name }.Concat(args).ToArray()));
        return ZipFile.OpenRead(Path.Combine(Program.historyDir, name));
    }

    static string Read(ZipArchive zip, string entry)
    {
        using (var reader = new StreamReader(zip.GetEntry(entry).Open()))
            return reader.ReadToEnd();
    }

    [Fact]
    public void CollectsCommandOutputsFilesAndTheUserMessage()
    {
        Environment.SetEnvironmentVariable("PATH", stubsPath + ":" + systemPath);
        // The user message is passed as Base64 of UTF-16 text, and userSelection.txt must hold the
        // decoded text.
        var message = Convert.ToBase64String(Encoding.Unicode.GetBytes("no connection"));
        using (var zip = Run("job.zip", message))
        {
            Assert.Equal("no connection", Read(zip, "userSelection.txt"));
            Assert.Equal("remote vpn", Read(zip, "vpn.ovpn"));
            Assert.Contains("<DxDiag>", Read(zip, "osinfo.xml"));
            Assert.NotEmpty(Read(zip, "routeinfo.txt"));
            var report = Read(zip, "report.json");
            Assert.Contains("Success ipconfig all", report);
            // The run still exits with 0 while the report contains an error line for collecting
            // settings files.
            Assert.Contains("Error \"Collect settings files", report);
        }
        // Once the archive is written, the working folder must be empty.
        Assert.Empty(Directory.EnumerateFiles(Program.workingDir));
    }

    [Fact]
    public void AFailedCommandIsReportedAndTheRunStillArchives()
    {
        // Without the stub folder the commands are not found. The run must log those errors, fall
        // back for OS info, leave out osinfo.xml and still exit with 0.
        Environment.SetEnvironmentVariable("PATH", systemPath);
        using (var zip = Run("nocmd.zip"))
        {
            var report = Read(zip, "report.json");
            Assert.Contains("Error \"ipconfig all", report);
            Assert.Contains("collect OS info fallback to msinfo", report);
            Assert.Null(zip.GetEntry("osinfo.xml"));
        }
    }

    [Fact]
    public void AnUnreadableMessageEndsTheRunWithAnArchiveOnTheDesktop()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        Directory.CreateDirectory(Path.Combine(root, "home/Desktop"));
        // Text that is not valid Base64 makes the run exit with 1. An archive matching the pattern
        // is then written to HOME/Desktop, and its report logs the error.
        Assert.Equal(1, Program.main(new[] { "bad.zip", "not base64!" }));
        var archive = Directory.GetFiles(Path.Combine(root, "home/Desktop"), "Dalrotia.VPN.*.zip").Single();
        using (var zip = ZipFile.OpenRead(archive))
            Assert.Contains("Error occured in collectDiagnostics", Read(zip, "report.json"));
    }
}
