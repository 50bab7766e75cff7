/*
 * Carries one clinical history entry as plain settable properties, with no logic or validation:
 * patient, doctor and problem identifiers, ICD-9 code and sub-code, coding, level, certainty,
 * descriptions and dates.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>Clinical history entry (row of cart_problemi) aggregated to a problem.</summary>
    public class StoriaClinica
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblemaMw { get; set; }
        public string Icd9 { get; set; }
        public string Icd9_sub { get; set; }
        public string Codifica { get; set; }
        public string Livello { get; set; }
        public string Certezza { get; set; }
        public string Descrizione { get; set; }
        public string DescrizioneAggiuntiva { get; set; }
        /// <summary>
        /// Nullable, so an unset value (null) stays distinct from false.
        /// </summary>
        public bool? UsaDescrizioneAggiuntiva { get; set; }
        public DateTime? DataInizio { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
