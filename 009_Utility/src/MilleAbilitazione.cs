namespace Utility
{
    /// <summary>
    /// Codice di attivazione di Millewin: qui non si può verificare, quindi ogni codice è rifiutato.
    /// </summary>
    public static class MilleAbilitazione
    {
        /// <summary>
        /// Sempre stringa vuota: il codice è rifiutato.
        /// </summary>
        public static string GetCodiceAbilitazione(string codice)
        {
            return string.Empty;
        }
    }
}
