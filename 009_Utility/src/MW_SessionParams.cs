using Microsoft.Win32;

namespace Utility
{
    /// <summary>
    /// Parametri della sessione di lavoro che il programma ospite (Millewin) pubblica per le
    /// librerie, es. il token JWT di sincronizzazione o il PIN della carta: valori stringa sotto
    /// HKEY_CURRENT_USER\SOFTWARE\Elvetia-Dedalus\MW_SESSION.
    /// </summary>
    public static class MW_SessionParams
    {
        public const string SESSION_KEY = @"SOFTWARE\Elvetia-Dedalus\MW_SESSION";

        /// <summary>
        /// Il valore del parametro, null se non c'è.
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
