/*
 * Hosts the web UI in a WebView and exposes native state to it as routes. On load it builds a
 * router over the script bridge and adds routes from the login, store, VPN controller,
 * notifications and this controller. It then injects the bridge as MacAppController and loads the
 * bundled index page. Routed properties read and write JSON blobs in settings, and direct host
 * messages can hide the window or quit. Services are resolved from DiContainer in the constructor,
 * so the app delegate must register them before the window is first created.
 */
using System;
using AppKit;
using System.IO;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared;
using Dalrotia.VPN.Shared.OSX;
using Foundation;
using WebKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Dalrotia.AppHost.OSX;

namespace Dalrotia.AppHost.OSX
{
	[Register ("ViewController")]
	public class ViewController : NSViewController
	{
        private readonly IProductSettings productSettings;
        private readonly ISettings settings;
		private readonly IApplicationIds applicationIds;
        private readonly Notifications notifications;
        private ScriptingObject scriptingObject;
        private TranslatedStrings translatedStrings;

        public ViewController (IntPtr handle) : base (handle)
        {
			// Enable browser web inspector for debug purposes
            NSUserDefaults defaults = NSUserDefaults.StandardUserDefaults;
            // The inspector is enabled on every launch, independent of the GUI debugging setting.
            defaults.SetBool(true, "WebKitDeveloperExtras");
            defaults.Synchronize();

            settings = DiContainer.Resolve<ISettings>();
            productSettings = DiContainer.Resolve<IProductSettings>();
            applicationIds = DiContainer.Resolve<IApplicationIds>();
            notifications = new Notifications();
        }

        public Router Router { get; set; }

        [Outlet]
        private WebView WebView { get; set; }

        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();

            scriptingObject = new ScriptingObject {ViewController = this};

            DiContainer.SetInstance<IUserNotificationCenter>(new UserNotificationCenter());
            scriptingObject.ViewController = this;
            // The router uses the script bridge as its messenger, so route traffic travels over
            // the same JavaScript channel.
            Router = new Router(scriptingObject);
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<IOAuth>()));
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<IStore>()));
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<VpnController>()));
            Router.AddAllRoutes(new ReflectionService(notifications));
            Router.AddAllRoutes(new ReflectionService(this));

            // Disable context menu when GUI logging is disabled
            var guiLogging = settings.Get("enableGuiDebugging", "") == "1";
            if (!guiLogging)
            {
                WebView.UIGetContextMenuItems = (sender, forElements, defaultItems) => null;
                WebView.DrawsBackground = false;
            }

            // The bridge is exposed before the page request is made, so the page's scripts can
            // find MacAppController.
            WebView.WindowScriptObject.SetValueForKey(scriptingObject, new NSString("MacAppController"));

            string indexHtml = Uri.EscapeUriString(Path.Combine(NSBundle.MainBundle.ResourcePath, "App/index.html"));
            WebView.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(indexHtml)));
        }

        [Routing("uiLanguage")]
        public string UiLanguage => productSettings?.ProductLanguage ?? "en-US";

        [Routing("features/get")]
        public JObject Features()
        {
            var features = new JObject();
            features["disableTracking"] = true;
            features["enableCancelConnecting"] = true;
            // early_bird holds "True" or "False" from bool.ToString, which bool.Parse accepts in
            // either case; "false" is used when the key is unset.
            features["trial"] = bool.Parse(settings.Get("early_bird", "false"));
            return features;
        }

        [Routing("isSandBoxed")]
        public string IsSandBoxed => DiContainer.Resolve<IDevice>().IsSandboxed()+"";

        [Routing("appSettings")]
        public event EventHandler AppSettingsChanged;

        [Routing("appSettings")]
        public JObject GuiAppSettings {
            get { return JsonConvert.DeserializeObject<JObject>(AppSettings.GetAppSettings()); }
            set {
                var appSetting = JsonConvert.SerializeObject(value);
                settings.Set("appSettings", appSetting);
            }
        }

        [Routing("userSettings")]
        public JObject GuiUserSettings {
            get { return JsonConvert.DeserializeObject<JObject>(settings.Get("userSettings", "{}")); }
            set {
                // When present, autoStart is applied to UserSettings.StartAtLogin before the whole
                // object is saved; other keys are only stored.
                var startAtLoginProperty = value.Property("autoStart");

				if (startAtLoginProperty != null && DiContainer.Resolve<UserSettings>() != null)
                {
                    DiContainer.Resolve<UserSettings>().StartAtLogin = (bool)startAtLoginProperty.Value;
                }

                var userSetting = JsonConvert.SerializeObject(value);
                settings.Set("userSettings", userSetting);
            }
        }

        [Routing("settings")]
        public JObject UISettings
        {
            get { return JsonConvert.DeserializeObject<JObject>(settings.Get("settings", "{}")); }
            set
            {
                var uiSetting = JsonConvert.SerializeObject(value);
                settings.Set("settings", uiSetting);
            }
        }

        [Routing("openUrlInDefaultBrowser")]
        public void OpenUrl(JObject parameter)
        {
            string url = parameter["url"].ToString();

            // Only absolute http or https URLs are opened, through the shell so the default
            // browser handles them; anything else is dropped without logging.
            if (!string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var process = new System.Diagnostics.Process();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true };
                process.Start();

                Log.Debug($"OpenUrl: {url}");
            }
        }

        public void HandleMessage(Message message)
        {
            // Only "hide" and "quit" are handled and other methods are ignored; quit disconnects
            // the VPN before terminating.
            switch (message.Method)
            {
                case "hide":
                    View.Window.Close();
                    break;

                case "quit":
                    DiContainer.Resolve<IVpnConnector>()?.Disconnect();
                    NSApplication.SharedApplication.Terminate(this);
				    break;
            }
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        [Routing("translatedStrings")]
        public void TranslatedStrings(JObject strings)
        {
            // Each call replaces the stored strings in DiContainer, and only sandboxed builds go
            // on to start the early-bird notification task.
            translatedStrings = new TranslatedStrings(strings);
            DiContainer.SetInstance<TranslatedStrings>(translatedStrings);

            var device = DiContainer.Resolve<IDevice>();
            if (!device.IsSandboxed())
                return;

            notifications.StartEarlyBirdNotificationTask();
        }

        private void ReleaseDesignerOutlets()
        {
            if (WebView != null)
            {
                WebView.Dispose();
                WebView = null;
            }
        }
    }
}
