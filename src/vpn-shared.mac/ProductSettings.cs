using System.Globalization;
using System.Reflection;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    public class ProductSettings : IProductSettings
    {
        public string ProductVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();

        public string ProductLanguage => string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name) ? "en-US" : CultureInfo.CurrentUICulture.Name;

        public string MixpanelDevToken => "MIXPANEL_DEV_TOKEN_PLACEHOLDER";

        public string MixpanelProdToken => "MIXPANEL_PROD_TOKEN_PLACEHOLDER";
    }
}
