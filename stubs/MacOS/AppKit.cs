// Stand-in for macOS AppKit, CoreGraphics and Xamarin.Forms: no window and no renderer. NSApplication.Main runs
// the app delegate and reads standard input a line at a time: a JSON line is what the page sends, "click" clicks
// the status item, "activate" / "resign" make the app active / inactive; the end of input, or SIGTERM (a quit request
// from outside, as macOS's quit event), terminates. Terminate ends the process, as on macOS.
// Windows shown and closed, the status item's image and delivered notifications are printed, a line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using WebKit;

namespace CoreGraphics
{
    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = (NFloat)x;
            Y = (NFloat)y;
            Width = (NFloat)width;
            Height = (NFloat)height;
        }

        public NFloat X { get; set; }
        public NFloat Y { get; set; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }
        public NFloat Top => Y;
        public NFloat Right => X + Width;
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Does nothing in this stub; Xamarin.Forms' Init sets up the platform services Forms
        /// needs.
        /// </summary>
        public static void Init()
        {
        }
    }
}

namespace AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void AwakeFromNib() { }
        public virtual void DidBecomeActive(NSNotification notification) { }
        public virtual void DidResignActive(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        private PosixSignalRegistration quitEvent;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; private set; }

        // Loads /System/Library/Frameworks/X.framework/X from libX.so beside the program.
        public static void Init()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
                name.StartsWith("/System/Library/Frameworks/")
                    ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "lib" + Path.GetFileName(name) + ".so"))
                    : IntPtr.Zero;
        }

        public static void Main(string[] args)
        {
            var app = SharedApplication;
            var type = Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "AppDelegate");
            app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(type);
            app.quitEvent = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => app.Terminate(app));
            app.Delegate.AwakeFromNib();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("{"))
                    WebView.Page?.FromPage(line);
                else if (line == "click")
                    NSStatusBar.SystemStatusBar.Item?.Button.PerformClick(app);
                else if (line == "activate")
                    app.Delegate.DidBecomeActive(new NSNotification());
                else if (line == "resign")
                    app.Delegate.DidResignActive(new NSNotification());
            }
            app.Terminate(app);
        }

        public void Terminate(NSObject sender)
        {
            Delegate?.WillTerminate(new NSNotification());
            Console.WriteLine("app: terminated");
            Environment.Exit(0);
        }

        /// <summary>
        /// Does nothing here; AppKit would make the app active and bring it forward.
        /// </summary>
        public void ActivateIgnoringOtherApps(bool flag)
        {
        }
    }

    public class NSView : NSObject
    {
        public NSWindow Window { get; set; }

        /// <summary>
        /// Only hands the window on; the view joins no subview list, unlike AppKit's view
        /// hierarchy.
        /// </summary>
        public void AddSubview(NSView view)
        {
            view.Window = Window;
        }
    }

    public enum NSWindowTitleVisibility
    {
        Visible,
        Hidden
    }

    [Flags]
    public enum NSWindowStyle
    {
        Titled = 1,
        Unscaled = 1 << 11,
        FullSizeContentView = 1 << 15
    }

    public class NSWindow : NSObject
    {
        public CGRect Frame { get; set; }
        public bool IsVisible { get; private set; }
        public NSWindowTitleVisibility TitleVisibility { get; set; }
        public bool TitlebarAppearsTransparent { get; set; }
        public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled;

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            if (!IsVisible)
                Console.WriteLine("window: shown");
            IsVisible = true;
        }

        /// <summary>
        /// Ignores display; AppKit also redraws the window when it is true.
        /// </summary>
        public void SetFrame(CGRect frame, bool display)
        {
            Frame = frame;
        }

        public void Close()
        {
            if (IsVisible)
                Console.WriteLine("window: closed");
            IsVisible = false;
        }
    }

    public class NSWindowController : NSObject
    {
        public NSWindow Window { get; set; }

        public void ShowWindow(NSObject sender)
        {
            Window.MakeKeyAndOrderFront(sender);
        }

        public void Close()
        {
            Window.Close();
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle)
        {
        }

        public NSView View { get; set; }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }
    }

    // Reads Resources/<name>.storyboard: a window controller, its content view controller (customClass) and its outlets.
    public class NSStoryboard : NSObject
    {
        private XDocument document;

        public static NSStoryboard FromName(string name, NSBundle bundle)
        {
            return new NSStoryboard { document = XDocument.Load(Path.Combine(NSBundle.MainBundle.ResourcePath, name + ".storyboard")) };
        }

        public NSObject InstantiateControllerWithIdentifier(string identifier)
        {
            var elements = document.Descendants().ToList();
            var windowController = elements.First(e => (string)e.Attribute("storyboardIdentifier") == identifier);
            var rect = windowController.Descendants("rect").First();
            var window = new NSWindow { Frame = new CGRect((double)rect.Attribute("x"), (double)rect.Attribute("y"), (double)rect.Attribute("width"), (double)rect.Attribute("height")) };

            var content = elements.First(e => (string)e.Attribute("id") == (string)windowController.Descendants("segue").First().Attribute("destination"));
            var type = Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == (string)content.Attribute("customClass"));
            var viewController = (NSViewController)Activator.CreateInstance(type, IntPtr.Zero);
            viewController.View = new NSView { Window = window };
            foreach (var outlet in content.Descendants("outlet"))
            {
                var target = elements.First(e => (string)e.Attribute("id") == (string)outlet.Attribute("destination"));
                var property = type.GetProperty((string)outlet.Attribute("property"), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                property.SetValue(viewController, target.Name.LocalName == "webView" ? new WebView() : new NSView());
            }
            viewController.ViewDidLoad();
            return new NSWindowController { Window = window };
        }
    }

    public class NSScreen : NSObject
    {
        /// <summary>
        /// One fixed 1440 by 900 screen; AppKit lists the displays actually attached.
        /// </summary>
        public static NSScreen[] Screens { get; } = { new NSScreen { Frame = new CGRect(0, 0, 1440, 900) } };

        public CGRect Frame { get; private set; }
    }

    public class NSImage : NSObject
    {
        public string Name { get; private set; }

        public static NSImage ImageNamed(string name)
        {
            // Finds only <name>.png in the resource folder and gives null otherwise; AppKit also
            // resolves other formats and system image names.
            return File.Exists(Path.Combine(NSBundle.MainBundle.ResourcePath, name + ".png")) ? new NSImage { Name = name } : null;
        }
    }

    public enum NSStatusItemLength
    {
        Variable = -1
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public NSStatusItem Item { get; private set; }

        /// <summary>
        /// The length is ignored and the new item replaces Item; AppKit keeps every created item in
        /// the status bar.
        /// </summary>
        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            return Item = new NSStatusItem();
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBarButton Button { get; } = new NSStatusBarButton { Window = new NSWindow { Frame = new CGRect(1200, 878, 24, 22) } };
    }

    public class NSStatusBarButton : NSView
    {
        private NSImage image;

        public bool Enabled { get; set; }

        public event EventHandler Activated;

        public NSImage Image
        {
            get { return image; }
            set
            {
                if (value?.Name != image?.Name)
                    Console.WriteLine("status item: " + (value?.Name ?? "no image"));
                image = value;
            }
        }

        public void PerformClick(NSObject sender)
        {
            if (Enabled)
                Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSUserNotification : NSObject
    {
        public string Title { get; set; }

        public string InformativeText { get; set; }
    }

    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        public void DeliverNotification(NSUserNotification notification)
        {
            Console.WriteLine($"notification: {notification.Title}: {notification.InformativeText}");
        }
    }
}
