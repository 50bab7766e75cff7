// STAND-IN for the one call SSOAccountManager makes into the Microsoft.Identity.Client.Desktop
// add-on package (WebView2 embedded browser on Windows), which the package registry here does not
// serve. It leaves the builder as it is, so MSAL keeps the embedded browser of its main package.
using Microsoft.Identity.Client;

namespace Microsoft.Identity.Client.Desktop
{
    public static class DesktopExtensions
    {
        public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
        {
            return builder;
        }
    }
}
