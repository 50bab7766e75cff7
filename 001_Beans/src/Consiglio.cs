/*
 * Holds one piece of advice given to a patient as a plain property bag with no logic.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>Advice given to the patient (cart_consig): code, description and text.</summary>
    public class Consiglio
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public string Riferimento { get; set; }
        public string Descrizione { get; set; }
        public string Testo { get; set; }
        public DateTime? DataInizio { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        /// <summary>
        /// Nullable: null is an unset value, kept apart from false.
        /// </summary>
        public bool? Stampato { get; set; }
    }
}
