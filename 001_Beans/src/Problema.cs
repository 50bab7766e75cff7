/*
 * Holds one patient problem as plain auto-properties that implement IProblemaPrescritto, with no
 * logic of its own. Beyond the interface it adds the patient's Millewin identifier, Codifica and
 * Livello. Intolleranza and Protesi extend it, so they inherit these fields and the empty
 * aggregate list.
 */
using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// A patient's problem. Besides the cart_pazpbl data it carries coding and level taken from the
    /// clinical history when read from there. ProblemiAggregati starts empty: saving iterates it unchecked.
    /// </summary>
    public class Problema : IProblemaPrescritto
    {
        public string Id { get; set; }
        public string IdPaziente { get; set; }
        /// <summary>
        /// Nothing links this to the text code IdPaziente, so each must be set on its own.
        /// </summary>
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblemaMw { get; set; }

        public string Icd9 { get; set; }
        public string Icd9_sub { get; set; }
        public string Codifica { get; set; }
        public string Livello { get; set; }
        public string Descrizione { get; set; }
        public string DescrizioneAggiuntiva { get; set; }
        public bool? UsaDescrizioneAggiuntiva { get; set; }

        public DateTime? DataInizio { get; set; }
        public DateTime? DataFine { get; set; }
        public DateTime? DataRegistrazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }

        public string Stato { get; set; }
        public string Certezza { get; set; }
        public string Classe { get; set; }
        public string Modalita { get; set; }
        public string CodiceEsenzione { get; set; }
        public string Cluster { get; set; }

        public bool Evidenza { get; set; }
        public bool Stellato { get; set; }
        public bool PianoInInfo { get; set; }

        /// <summary>
        /// The setter still accepts null, which would undo this empty default.
        /// </summary>
        public List<StoriaClinica> ProblemiAggregati { get; set; } = new List<StoriaClinica>();
    }
}
