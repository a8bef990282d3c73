// Stand-in for macOS WebKit's WebView: it runs no page. Loading index.html registers the page's callback with the
// bridge object (MacAppController), as the page's script does; what the host sends the page is printed.
using System;
using System.IO;
using System.Reflection;
using Foundation;
using ObjCRuntime;

namespace WebKit
{
    public class WebView : NSObject
    {
        private NSObject bridge;

        // The page that is loaded: what the standard input sends goes to it.
        public static WebView Page { get; private set; }

        public Func<object, object, object, object> UIGetContextMenuItems { get; set; }

        public bool DrawsBackground { get; set; }

        public WebView WindowScriptObject => this;

        public WebView MainFrame => this;

        public void SetValueForKey(NSObject value, NSString key)
        {
            if ((string)key == "MacAppController")
                bridge = value;
        }

        public void LoadRequest(NSUrlRequest request)
        {
            if (!File.Exists(request.Url.Path))
            {
                Console.WriteLine("page: not found " + request.Url.Path);
                return;
            }
            Console.WriteLine("page: loaded " + request.Url.Path);
            Page = this;
            Call("RegisterMessageCallback:", new WebScriptObject());
        }

        public void FromPage(string message)
        {
            Call("SendMessage:", new NSString(message));
        }

        // Only the selectors that the bridge does not exclude from web script can be called.
        private void Call(string selector, NSObject argument)
        {
            var excluded = bridge?.GetType().GetMethod("IsSelectorExcludedFromWebScript", BindingFlags.Public | BindingFlags.Static);
            if (bridge != null && !(bool)excluded.Invoke(null, new object[] { new Selector(selector) }))
                bridge.PerformSelector(selector, argument);
        }
    }

    public class WebScriptObject : NSObject
    {
        public NSObject CallWebScriptMethod(string name, NSObject[] arguments)
        {
            Console.WriteLine("page <- " + string.Join(" ", (object[])arguments));
            return null;
        }
    }
}
