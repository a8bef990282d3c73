using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    // Moves the settings of the older Qt version (a property list) into the app's settings.
    public class QtSettingsMigrator
    {
        static string QtSettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences", "com.dalrotia.Phantom VPN.plist");

        public bool QtSettingsAvailable()
        {
            return File.Exists(QtSettingsFile);
        }

        public void MigrateSettings()
        {
            var settings = DiContainer.Resolve<ISettings>();
            foreach (var key in XDocument.Load(QtSettingsFile).Descendants("key"))
            {
                var value = key.ElementsAfterSelf().FirstOrDefault();
                if (value?.Name == "string")
                {
                    settings.Set(key.Value, value.Value);
                }
            }
            File.Delete(QtSettingsFile);
        }
    }
}
