using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Esenzione registrata per un paziente (cart_paz_ese). Disattivata parte false: un'esenzione
    /// è attiva finché non viene segnata.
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
