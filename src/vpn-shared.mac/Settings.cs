using Dalrotia.VPN.Core;
using Foundation;

namespace Dalrotia.VPN.Shared.OSX
{
    public class Settings : ISettings
    {
        public string Get(string key, string defaultValue)
        {
            return NSUserDefaults.StandardUserDefaults.StringForKey(key) ?? defaultValue;
        }

        public void Set(string key, string value)
        {
            NSUserDefaults.StandardUserDefaults.SetString(value, key);
        }
    }
}
