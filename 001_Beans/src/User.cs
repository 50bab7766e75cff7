using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Utente Millewin. Nome è quello che scrivono gli adapter, cognome e nome separati da uno
    /// spazio; le stampanti, StampaDiretta e il sostituto vengono dal JSON di users.ut_ini.
    /// Tipo parte da TipoUtente.Undefined.
    /// </summary>
    public class User : IUser
    {
        public IdMwUser IdMw { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string CodiceRegionale { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegione { get; set; }
        public TipoUtente Tipo { get; set; }

        /// <summary>
        /// Utente ospite (users.sono_ospite), letto solo per gli utenti tecnici.
        /// </summary>
        public bool SonoOspite { get; set; }

        public string DefaultPrinter { get; set; }
        public string DefaultPrinterNoSSN { get; set; }
        public string DefaultPrinterDemat { get; set; }
        public string DefaultPrinterDematColl { get; set; }

        /// <summary>
        /// 1 stampa diretta al salvataggio, ogni altro valore no.
        /// </summary>
        public int StampaDiretta { get; set; }

        /// <summary>
        /// Il medico che l'utente sta sostituendo; null quando non sostituisce nessuno.
        /// </summary>
        public IdMwUser SostitutoAttualeIdMw { get; set; }

        /// <summary>
        /// Un sostituto è censito dalla ASL quando ha un proprio codice regionale: allora può
        /// essere lui l'intestatario dei lotti NRE.
        /// </summary>
        public bool IsSostitutoCensitoAsl
        {
            get { return Tipo == TipoUtente.Sostituto && !string.IsNullOrWhiteSpace(CodiceRegionale); }
        }

        /// <summary>
        /// I dati del medico che la trasformazione della ricetta dematerializzata legge.
        /// </summary>
        public IPractitioner GetUserDemat()
        {
            return this;
        }
    }
}
