using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Rilevazione dell'altezza, tenuta come riga di cart_accert: valore e unità di misura sono testo come nella
    /// tabella (ac_val, ac_um), la nota è ac_mem.
    /// </summary>
    public class Altezza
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
