using AppKit;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    public class UserNotificationCenter : IUserNotificationCenter
    {
        public void Deliver(string title, string informativeText)
        {
            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(new NSUserNotification { Title = title, InformativeText = informativeText });
        }
    }

    public class InternetAvailabilityMonitor : IInternetAvailabilityMonitor
    {
    }
}
