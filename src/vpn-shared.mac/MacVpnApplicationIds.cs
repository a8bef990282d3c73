/*
 * Derives stable per-machine identifiers by reading the hardware platform UUID from the IOKit
 * registry and hashing it with a purpose suffix. PlatformUUID is read once and cached; ClientId
 * and TrackingId each pass a different suffix to GenerateUniqueId, so the two values differ from
 * each other but repeat on the same machine. DeviceId returns the ClientId value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Dalrotia.VPN.Core;
using Foundation;

namespace Dalrotia.VPN.Shared.OSX
{
    public class MacVpnApplicationIds : IApplicationIds
    {
        /// <summary>
        /// Empty means not yet read; because the getter checks IsNullOrEmpty, a failed lookup
        /// leaves it null and the lookup is tried again on the next access.
        /// </summary>
        string platformUUID;
        string clientId;
        string trackingId;

        public string DeviceId => ClientId;

        public string TrackingId
        {
            get
            {
                // Computed on first read only; since the hash input depends only on the machine
                // UUID and the suffix, a new instance on the same machine yields the same value.
                if (string.IsNullOrEmpty(trackingId))
                {
                    trackingId = GenerateUniqueId("dalrotia.tracking");
                }
                return trackingId;
            }
        }

        public string ClientId
        {
            get
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = GenerateUniqueId("dalrotia.backend");
                }
                return clientId;
            }
        }

        string PlatformUUID
        {
            get
            {
                if (string.IsNullOrEmpty(platformUUID))
                {
                    // Master port 0 selects the default port; the lookup returns 0 when no
                    // platform expert device matches, and the whole read is then skipped.
                    var platformExpert = NativeMethods.IOServiceGetMatchingService(0, NativeMethods.IOServiceMatching("IOPlatformExpertDevice"));
                    if (platformExpert != 0)
                    {
                        var key = (NSString)"IOPlatformUUID";
                        var uuid =
                            NativeMethods.IORegistryEntryCreateCFProperty
                            (
                                platformExpert,
                                key.Handle,
                                IntPtr.Zero,
                                0
                            );
                        // A zero handle means the property could not be read, so platformUUID
                        // stays null.
                        if (uuid != IntPtr.Zero)
                        {
                            platformUUID = NSString.FromHandle(uuid);
                        }
                        // Runs whether or not the property read succeeded, so the registry entry
                        // is released in both cases.
                        NativeMethods.IOObjectRelease(platformExpert);
                    }
                }
                return platformUUID;
            }
        }

        /// <summary>
        /// Strips dashes from the uppercased UUID, appends "." and the suffix, and SHA-1 hashes the
        /// UTF-8 bytes; for example a UUID "12ab-34cd" becomes the input "12AB34CD.&lt;suffix&gt;",
        /// and the 20-byte hash becomes 40 lowercase hex characters.
        /// </summary>
        string GenerateUniqueId(string flavor)
        {
            // Requires PlatformUUID to be non-null; the IOKit lookup must have succeeded.
            string id = PlatformUUID.ToUpperInvariant().Replace("-", String.Empty);
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}.{1}", id, flavor)))).Replace("-", String.Empty).ToLowerInvariant();
            }
        }

        static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
            public static extern uint IOServiceGetMatchingService(uint masterPort, IntPtr matching);

            [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
            public static extern IntPtr IOServiceMatching(string s);

            [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
            public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

            [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
            public static extern int IOObjectRelease(uint o);

            [System.Runtime.InteropServices.DllImport("libc")]
            public static extern int sysctlbyname([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string property, IntPtr oldp, IntPtr oldlenp, IntPtr newp, uint newLen);

            [System.Runtime.InteropServices.DllImport("libc")]
            public static extern int getuid();

            [System.Runtime.InteropServices.DllImport("libc")]
            public static extern System.IntPtr getpwuid(int uid);
        }
    }
}
