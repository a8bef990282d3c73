using System;
using System.Runtime.InteropServices;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    public class OsxDevice : IDevice
    {
        // macOS sets APP_SANDBOX_CONTAINER_ID for an app that runs in the sandbox.
        public bool IsSandboxed()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));
        }

        public string OperatingSystem => RuntimeInformation.OSDescription;

        public string MachineName => Environment.MachineName;
    }
}
