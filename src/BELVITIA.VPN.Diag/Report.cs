using System;
using System.IO;
using System.IO.Compression;

public static partial class Program {
    public static void reportInfo(string info) {
        Console.WriteLine(info);
        File.AppendAllText(reportFile, info + Environment.NewLine);
    }

    public static void archive(string destpath) {
        // The destination's parent folder must exist before CreateFromDirectory writes the zip.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destpath)));
        ZipFile.CreateFromDirectory(workingDir, destpath);
    }
}
