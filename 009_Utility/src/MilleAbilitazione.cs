namespace Utility
{
    /// <summary>
    /// Millewin activation code: it cannot be verified here, so every code is rejected.
    /// </summary>
    public static class MilleAbilitazione
    {
        /// <summary>
        /// Always an empty string: the code is rejected.
        /// </summary>
        public static string GetCodiceAbilitazione(string codice)
        {
            return string.Empty;
        }
    }
}
