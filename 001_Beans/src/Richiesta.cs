/*
 * Holds one service request as plain settable properties, with no logic or validation: patient and
 * doctor identifiers, problem links, request codes, quantity, cost, state, applied exemption and
 * dates.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>Request for a rehabilitation or other service (cart_riabil).</summary>
    public class Richiesta
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public string IdProblemaOriginario { get; set; }
        public string Tipo { get; set; }
        public string CodiceRichiesta { get; set; }
        public string CodiceNtRichiesta { get; set; }
        public string Descrizione { get; set; }
        public string IdNota { get; set; }
        public string Nota { get; set; }
        /// <summary>
        /// Quantita is nullable, so an unset quantity reads null, while Costo is a non-nullable
        /// decimal and reads 0 when never set.
        /// </summary>
        public int? Quantita { get; set; }
        public decimal Costo { get; set; }
        public string Indotto { get; set; }
        public string Stato { get; set; }
        /// <summary>
        /// A reference that stays null until an exemption is assigned.
        /// </summary>
        public EsenzioneBase EsenzioneApplicata { get; set; }
        public DateTime? DataRichiesta { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public bool Evidenza { get; set; }
        public bool Stampato { get; set; }
    }
}
