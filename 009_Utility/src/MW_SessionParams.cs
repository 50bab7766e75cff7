using Microsoft.Win32;

namespace Utility
{
    /// <summary>
    /// Work session parameters that the host program (Millewin) publishes for the
    /// libraries, e.g. the sync JWT token or the card PIN: string values under
    /// HKEY_CURRENT_USER\SOFTWARE\Elvetia-Dedalus\MW_SESSION.
    /// </summary>
    public static class MW_SessionParams
    {
        public const string SESSION_KEY = @"SOFTWARE\Elvetia-Dedalus\MW_SESSION";

        /// <summary>
        /// The parameter's value, null if it is missing.
        /// </summary>
        public static string Get(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SESSION_KEY, false))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
