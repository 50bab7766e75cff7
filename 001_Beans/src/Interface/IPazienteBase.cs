using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans.Interface
{
    /// <summary>
    /// Dati anagrafici di base di un paziente, quelli delle tabelle pazienti e nos_002. È quanto
    /// AbstractPatientAdapter.ProcessPatientList riempie su ogni tipo di paziente: chi lo implementa
    /// deve avere un costruttore senza parametri che crei già Appartenenza e Assistenza.
    /// </summary>
    public interface IPazienteBase
    {
        /// <summary>
        /// Resta null quando il codice letto non è un identificativo valido; in quel caso
        /// ErrorMessage spiega il motivo.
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

        /// <summary>ASL di appartenenza (app_usl...) e di assistenza (pa_usl...).</summary>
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

        /// <summary>Null per i pazienti in vita.</summary>
        Morte Decesso { get; set; }
    }
}
