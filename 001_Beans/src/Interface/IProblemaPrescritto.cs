using System;
using System.Collections.Generic;

namespace Beans.Interface
{
    /// <summary>
    /// Problema aperto su un paziente (riga di cart_pazpbl) con le voci di storia clinica
    /// aggregate (righe di cart_problemi). IdPaziente è il codice testuale del paziente.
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

        /// <summary>Stato del problema (pb_status): "A" aperto, "I" inattivo, "R" risolto.</summary>
        string Stato { get; set; }
        string Certezza { get; set; }
        string Classe { get; set; }
        string Modalita { get; set; }
        string CodiceEsenzione { get; set; }
        /// <summary>Testo grezzo della colonna ora, conservato e riscritto così com'è.</summary>
        string Cluster { get; set; }

        bool Evidenza { get; set; }
        bool Stellato { get; set; }
        bool PianoInInfo { get; set; }

        List<StoriaClinica> ProblemiAggregati { get; set; }
    }
}
