using System;
using Utility;

namespace Beans
{
    /// <summary>
    /// Dati di accesso di un utente (tabella users): abilitazione, attivazioni, medicina di
    /// gruppo, ultimo accesso e scadenza della password, e le impostazioni di users.ut_ini.
    /// Le date e la durata restano null quando non lette: chi le scrive lascia allora il valore
    /// già presente nella riga.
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
