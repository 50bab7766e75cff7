using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Millewin user. Nome is what the adapters write, surname and first name separated by a
    /// space; the printers, StampaDiretta and the substitute come from the JSON of users.ut_ini.
    /// Tipo starts as TipoUtente.Undefined.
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
        /// Guest user (users.sono_ospite), read only for technical users.
        /// </summary>
        public bool SonoOspite { get; set; }

        public string DefaultPrinter { get; set; }
        public string DefaultPrinterNoSSN { get; set; }
        public string DefaultPrinterDemat { get; set; }
        public string DefaultPrinterDematColl { get; set; }

        /// <summary>
        /// 1 prints directly on save, any other value does not.
        /// </summary>
        public int StampaDiretta { get; set; }

        /// <summary>
        /// The doctor the user is substituting for; null when substituting no one.
        /// </summary>
        public IdMwUser SostitutoAttualeIdMw { get; set; }

        /// <summary>
        /// A substitute is registered with the ASL when it has its own regional code: then it can
        /// be the owner of the NRE batches.
        /// </summary>
        public bool IsSostitutoCensitoAsl
        {
            get { return Tipo == TipoUtente.Sostituto && !string.IsNullOrWhiteSpace(CodiceRegionale); }
        }

        /// <summary>
        /// The doctor data read by the electronic prescription transformation.
        /// </summary>
        public IPractitioner GetUserDemat()
        {
            return this;
        }
    }
}
