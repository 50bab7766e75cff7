using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Misura della pressione arteriosa (cart_press): massima, minima e frequenza cardiaca sono
    /// testo come nella tabella; la nota è p_terap.
    /// </summary>
    public class MisurePressione
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public DateTime? DataEsecuzione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public string Massima { get; set; }
        public string Minima { get; set; }
        public string FrequenzaCardiaca { get; set; }
        public string Nota { get; set; }
    }
}
