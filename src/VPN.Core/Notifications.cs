/*
 * TranslatedStrings looks strings up by key, giving an empty string for missing keys or a null
 * table. Notifications runs a background loop that, while early_bird parses as true, delivers the
 * early-bird notice once per local day and records the day in early_bird_notified.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public class TranslatedStrings
    {
        private readonly JObject strings;

        public TranslatedStrings(JObject strings)
        {
            this.strings = strings;
        }

        public string this[string key] => (string)this.strings?[key] ?? string.Empty;
    }

    public class Notifications
    {
        public void StartEarlyBirdNotificationTask()
        {
            Task.Run(async () =>
            {
                var settings = DiContainer.Resolve<ISettings>();
                // The flag is checked again each hour; any value other than true ends the task.
                while (bool.TryParse(settings.Get("early_bird", ""), out var earlyBird) && earlyBird)
                {
                    // The day is kept in settings, so a restart on the same day does not notify
                    // twice.
                    var today = DateTime.Now.ToString("yyyy-MM-dd");
                    if (settings.Get("early_bird_notified", "") != today)
                    {
                        var strings = DiContainer.Resolve<TranslatedStrings>();
                        DiContainer.Resolve<IUserNotificationCenter>()?.Deliver(strings["earlyBirdTitle"], strings["earlyBirdNotice"]);
                        settings.Set("early_bird_notified", today);
                    }
                    await Task.Delay(TimeSpan.FromHours(1));
                }
            }).CatchAll();
        }
    }
}
