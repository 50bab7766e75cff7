using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Rilevazione tenuta come riga di cart_accert (Altezza, Peso, BMI): valore e unità di misura sono testo
    /// come nella tabella (ac_val, ac_um), la nota è ac_mem.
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
