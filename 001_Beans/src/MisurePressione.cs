using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Blood pressure measurement (cart_press): systolic, diastolic and heart rate are
    /// text as in the table; the note is p_terap.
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
