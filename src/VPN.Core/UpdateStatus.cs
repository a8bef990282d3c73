/*
 * UpdateStatus reads a JSON status file in the user's Application Support app folder through
 * FileFactory, a thin wrapper over System.IO. The file's presence means an update finished; its
 * fields are parsed afresh on each read, so readers need the file to exist, and ClearStatus
 * deletes it.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public class FileFactory
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void WriteAllText(string path, string text)
        {
            // The parent folder is created first so writing into a new app folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }
    }

    public class UpdateStatus
    {
        private readonly FileFactory fileFactory;
        private readonly string statusFile;

        public UpdateStatus(FileFactory fileFactory)
        {
            this.fileFactory = fileFactory;
            this.statusFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "Dalrotia Phantom VPN", "update_status.json");
        }

        public bool HasUpdated()
        {
            return this.fileFactory.Exists(this.statusFile);
        }

        public string GetPreviousVersion()
        {
            return (string)this.Read()["previousVersion"];
        }

        public bool GuiWasNotRunning()
        {
            // True only for an explicit false; a missing or null guiRunning gives false.
            return (bool?)this.Read()["guiRunning"] == false;
        }

        public void ClearStatus()
        {
            this.fileFactory.Delete(this.statusFile);
        }

        private JObject Read()
        {
            return JObject.Parse(this.fileFactory.ReadAllText(this.statusFile));
        }
    }
}
