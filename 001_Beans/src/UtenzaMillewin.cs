using System;
using Utility;

namespace Beans
{
    /// <summary>
    /// Access data of a user (users table): enabling, activations, group
    /// practice, last login and password expiry, and the settings of users.ut_ini.
    /// The dates and the duration stay null when not read: the writer then keeps the value
    /// already in the row.
    /// </summary>
    public class UtenzaMillewin
    {
        public IdMwUser UserMw { get; set; }
        public string CodiceFiscale { get; set; }
        public string Abilitazione { get; set; }
        public string AttivazioneMillewin { get; set; }
        public string AttivazioneRRSNet { get; set; }
        public string CodiceMedicinaDiGruppo { get; set; }
        public DateTime? DataUltimoAccesso { get; set; }
        public DateTime? DataCambioPassword { get; set; }
        public int? DurataPassword { get; set; }
        public ConfigManager.UserExtraInfo ExtraInfo { get; set; }
    }
}
