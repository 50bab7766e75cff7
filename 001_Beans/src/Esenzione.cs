using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Exemption recorded for a patient (cart_paz_ese). Disattivata starts false: an exemption
    /// is active until it is flagged.
    /// </summary>
    public class Esenzione : EsenzioneBase
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public string Icd9 { get; set; }
        public DateTime? DataApertura { get; set; }
        public DateTime? DataAggiornamentoCertificato { get; set; }
        public DateTime? DataRilascio { get; set; }
        public DateTime? DataScadenza { get; set; }
        public bool Disattivata { get; set; }
    }
}
