using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans.Interface
{
    /// <summary>
    /// Basic personal data of a patient, from the pazienti and nos_002 tables. It is what
    /// AbstractPatientAdapter.ProcessPatientList fills on every patient type: implementers
    /// must have a parameterless constructor that already creates Appartenenza and Assistenza.
    /// </summary>
    public interface IPazienteBase
    {
        /// <summary>
        /// Stays null when the code read is not a valid identifier; in that case
        /// ErrorMessage explains why.
        /// </summary>
        IIdMw IdMw { get; set; }
        string ErrorMessage { get; set; }

        string Cognome { get; set; }
        string Nome { get; set; }
        string CodiceFiscale { get; set; }
        Sesso Sesso { get; set; }
        DateTime? DataNascita { get; set; }
        string ComuneNascita { get; set; }
        string ProvinciaNascita { get; set; }
        string CodiceComuneNascita { get; set; }
        string CodiceCatastaleComuneNascita { get; set; }

        IAddress Residenza { get; set; }
        IAddress Domicilio { get; set; }

        /// <summary>ASL of membership (app_usl...) and of care (pa_usl...).</summary>
        Asl Appartenenza { get; set; }
        Asl Assistenza { get; set; }

        string Email { get; set; }
        string Cellulare { get; set; }
        string Telefono { get; set; }
        Lingua Lingua { get; set; }

        DateTime? MmgDataScelta { get; set; }
        DateTime? MmgDataRevoca { get; set; }
        string CodiceSanitario { get; set; }
        Convenzione? TipoConvenzione { get; set; }
        StatoRevoca? StatoRevoca { get; set; }

        string Titolo { get; set; }
        string Istruzione { get; set; }
        string StatoCivile { get; set; }

        /// <summary>Null for living patients.</summary>
        Morte Decesso { get; set; }
    }
}
