namespace Utility
{
    /// <summary>
    /// Configurazioni salvate in JSON nel database.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Impostazioni personali di un utente, salvate come JSON nel campo ut_ini: stampanti
        /// predefinite per tipo di ricetta, stampa diretta al salvataggio e sostituto attuale.
        /// </summary>
        public class UserExtraInfo
        {
            public string defaultprinter { get; set; }
            public string defaultprinter_nossn { get; set; }
            public string defaultprinter_demat { get; set; }
            public string defaultprinter_demat_coll { get; set; }
            public bool stampadiretta { get; set; }
            public string substitute { get; set; }
        }
    }
}
