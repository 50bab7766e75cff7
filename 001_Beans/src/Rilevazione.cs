using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Measurement kept as a row of cart_accert (Altezza, Peso, BMI): value and unit of measure are text
    /// as in the table (ac_val, ac_um), the note is ac_mem.
    /// </summary>
    public abstract class Rilevazione
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public DateTime? DataEsecuzione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public string Valore { get; set; }
        public string UnitaMisura { get; set; }
        public string Nota { get; set; }
    }
}
