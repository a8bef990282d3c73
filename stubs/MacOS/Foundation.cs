// Stand-in for macOS Foundation and ObjCRuntime: the types that the app host and vpn-shared.mac call.
// NSUserDefaults keeps its values in $HOME/Library/Preferences/com.dalrotia.PhantomVPN.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector)
        {
            Selector = selector;
        }

        public string Selector { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSObject : IDisposable
    {
        /// <summary>
        /// Always IntPtr.Zero in this stub; in Xamarin.Mac it is the pointer to the native
        /// Objective-C object.
        /// </summary>
        public virtual IntPtr Handle => IntPtr.Zero;

        /// <summary>
        /// Runs the action at once on the calling thread, unlike Xamarin.Mac, which runs it on the
        /// main thread.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            action();
        }

        // Calls the method exported under the selector, as the Objective-C runtime would.
        public object PerformSelector(string selector, params object[] arguments)
        {
            return GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .First(method => method.GetCustomAttribute<ExportAttribute>()?.Selector == selector)
                .Invoke(this, arguments);
        }

        /// <summary>
        /// Empty here; in Xamarin.Mac disposing releases the native object.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public class NSString : NSObject
    {
        private readonly string value;
        private IntPtr handle;

        public NSString(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// Here the handle is a lazily allocated UTF-8 copy of the string, not a native NSString
        /// pointer, which is why FromHandle reads it back as UTF-8.
        /// </summary>
        public override IntPtr Handle => handle == IntPtr.Zero ? handle = Marshal.StringToCoTaskMemUTF8(value) : handle;

        public static string FromHandle(IntPtr handle)
        {
            return Marshal.PtrToStringUTF8(handle);
        }

        public static explicit operator NSString(string value) => new NSString(value);

        public static explicit operator string(NSString value) => value?.value;

        public override string ToString() => value;
    }

    public class NSData : NSObject
    {
        private byte[] bytes;

        public static NSData FromString(string text) => new NSData { bytes = Encoding.UTF8.GetBytes(text) };

        public byte[] ToArray() => bytes;
    }

    public class NSError : NSObject
    {
        public long Code { get; set; }

        public string LocalizedDescription { get; set; }
    }

    public class NSNotification : NSObject
    {
    }

    public class NSNotificationEventArgs : EventArgs
    {
    }

    public class NSObservedChange
    {
    }

    public enum NSKeyValueObservingOptions
    {
        New = 1
    }

    public class NSUrl : NSObject
    {
        /// <summary>
        /// The whole string, percent-decoded, becomes Path; a real NSUrl parses the URL, and its
        /// Path holds only the path part.
        /// </summary>
        public NSUrl(string url)
        {
            Path = Uri.UnescapeDataString(url);
        }

        public string Path { get; }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url)
        {
            Url = url;
        }

        public NSUrl Url { get; }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public string ResourcePath => System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
    }

    public class NSUserDefaults : NSObject
    {
        private static NSUserDefaults standard;
        private readonly string file;
        private readonly Dictionary<string, string> values;
        private readonly List<KeyValuePair<string, Action<NSObservedChange>>> observers = new List<KeyValuePair<string, Action<NSObservedChange>>>();

        private NSUserDefaults()
        {
            file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences", "com.dalrotia.PhantomVPN.json");
            values = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        public static NSUserDefaults StandardUserDefaults => standard ?? (standard = new NSUserDefaults());

        public string StringForKey(string key)
        {
            lock (values)
            {
                return values.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void SetString(string value, string key)
        {
            lock (values)
            {
                values[key] = value;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
            foreach (var observer in observers.Where(o => o.Key == key).ToList())
            {
                observer.Value(new NSObservedChange());
            }
        }

        public void SetBool(bool value, string key)
        {
            SetString(value ? "1" : "0", key);
        }

        public bool Synchronize()
        {
            return true;
        }

        public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
        {
            var entry = new KeyValuePair<string, Action<NSObservedChange>>(key, observer);
            observers.Add(entry);
            return new Observer(() => observers.Remove(entry));
        }

        private class Observer : IDisposable
        {
            private readonly Action remove;

            public Observer(Action remove)
            {
                this.remove = remove;
            }

            public void Dispose() => remove();
        }
    }
}
