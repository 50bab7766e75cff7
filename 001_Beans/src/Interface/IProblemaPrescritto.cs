using System;
using System.Collections.Generic;

namespace Beans.Interface
{
    /// <summary>
    /// Problem open on a patient (cart_pazpbl row) with the aggregated clinical history
    /// entries (cart_problemi rows). IdPaziente is the patient's text code.
    /// </summary>
    public interface IProblemaPrescritto
    {
        string Id { get; set; }
        string IdPaziente { get; set; }
        IIdMw IdMedico { get; set; }
        string IdProblemaMw { get; set; }

        string Icd9 { get; set; }
        string Icd9_sub { get; set; }
        string Descrizione { get; set; }
        string DescrizioneAggiuntiva { get; set; }
        bool? UsaDescrizioneAggiuntiva { get; set; }

        DateTime? DataInizio { get; set; }
        DateTime? DataFine { get; set; }
        DateTime? DataRegistrazione { get; set; }
        DateTime? DataAggiornamento { get; set; }

        /// <summary>Problem state (pb_status): "A" open, "I" inactive, "R" resolved.</summary>
        string Stato { get; set; }
        string Certezza { get; set; }
        string Classe { get; set; }
        string Modalita { get; set; }
        string CodiceEsenzione { get; set; }
        /// <summary>Raw text of the ora column, kept and written back as it is.</summary>
        string Cluster { get; set; }

        bool Evidenza { get; set; }
        bool Stellato { get; set; }
        bool PianoInInfo { get; set; }

        List<StoriaClinica> ProblemiAggregati { get; set; }
    }
}
