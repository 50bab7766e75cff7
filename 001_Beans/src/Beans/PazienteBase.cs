/*
 * Holds a patient's basic personal data behind IPazienteBase, as a plain property bag whose only
 * logic is the constructor.
 */
using System;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans.Beans
{
    /// <summary>
    /// Basic personal data of a patient. The constructor creates Appartenenza and Assistenza,
    /// since the code reading patients fills them unchecked.
    /// </summary>
    public class PazienteBase : IPazienteBase
    {
        /// <summary>
        /// Only the two Asl objects are created here; Residenza, Domicilio and Decesso stay null
        /// until assigned, so code reading them must check for null.
        /// </summary>
        public PazienteBase()
        {
            Appartenenza = new Asl();
            Assistenza = new Asl();
        }

        public IIdMw IdMw { get; set; }
        public string ErrorMessage { get; set; }

        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string CodiceFiscale { get; set; }
        /// <summary>
        /// Sesso and Lingua are non-nullable enums, so a patient whose values were never set reads
        /// as Maschio and Italiano, their first values.
        /// </summary>
        public Sesso Sesso { get; set; }
        public DateTime? DataNascita { get; set; }
        public string ComuneNascita { get; set; }
        public string ProvinciaNascita { get; set; }
        public string CodiceComuneNascita { get; set; }
        public string CodiceCatastaleComuneNascita { get; set; }

        public IAddress Residenza { get; set; }
        public IAddress Domicilio { get; set; }
        public Asl Appartenenza { get; set; }
        public Asl Assistenza { get; set; }

        public string Email { get; set; }
        public string Cellulare { get; set; }
        public string Telefono { get; set; }
        public Lingua Lingua { get; set; }

        public DateTime? MmgDataScelta { get; set; }
        public DateTime? MmgDataRevoca { get; set; }
        public string CodiceSanitario { get; set; }
        /// <summary>
        /// TipoConvenzione and StatoRevoca are nullable, so, unlike Sesso, an unread value stays
        /// null rather than SSN or Decesso.
        /// </summary>
        public Convenzione? TipoConvenzione { get; set; }
        public StatoRevoca? StatoRevoca { get; set; }

        public string Titolo { get; set; }
        public string Istruzione { get; set; }
        public string StatoCivile { get; set; }

        public Morte Decesso { get; set; }
    }
}
