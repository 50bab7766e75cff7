/*
 * Holds a certificate issued to a patient as a plain property bag, linked by Id to the patient,
 * the requesting doctor and a problem.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>Certificate issued to the patient (cart_certif).</summary>
    public class Certificato
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedicoRichiedente { get; set; }
        public string IdProblema { get; set; }
        public string CodiceCertificato { get; set; }
        public string Nome { get; set; }
        public string Testo { get; set; }
        public DateTime? DataRegistrazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public DateTime? DataInizioMalattia { get; set; }
        /// <summary>
        /// These three are nullable, so null marks a value not set, distinct from zero days or
        /// false.
        /// </summary>
        public int? GiorniDiPrognosi { get; set; }
        public bool? Ripetibile { get; set; }
        public bool? Stampato { get; set; }
    }
}
