/*
 * Reads and updates the JSON object stored under the appSettings key, and treats an empty
 * userSettings value as a fresh install. GetAppSettings takes the store from DiContainer, so
 * ISettings must be registered first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public static class AppSettings
    {
        public static string GetAppSettings()
        {
            return DiContainer.Resolve<ISettings>().Get("appSettings", "{}");
        }

        public static void CheckIfEulaShouldBeDisplayed(ISettings settings)
        {
            var appSettings = JObject.Parse(settings.Get("appSettings", "{}"));
            if ((bool?)appSettings["eulaAccepted"] == true)
            {
                return;
            }

            // Only showEula is added; other keys of the stored object are written back unchanged.
            appSettings["showEula"] = true;
            settings.Set("appSettings", appSettings.ToString(Formatting.None));
        }

        public static bool IsFreshInstallation(ISettings settings)
        {
            return string.IsNullOrEmpty(settings.Get("userSettings", ""));
        }
    }
}
