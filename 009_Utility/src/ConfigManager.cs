namespace Utility
{
    /// <summary>
    /// Configurations saved as JSON in the database.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// A user's personal settings, saved as JSON in the ut_ini field: default printers
        /// per prescription type, direct printing on save and the current substitute.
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
