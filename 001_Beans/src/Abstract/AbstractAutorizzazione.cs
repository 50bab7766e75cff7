using System;
using Beans.Interface;

namespace Beans.Abstract
{
    /// <summary>
    /// Authorization recorded for a patient (cart_concessioni_pip / cart_scadenze): number,
    /// authorization and expiry dates, maximum quantity and notes. Concessions, therapeutic
    /// plans and registers are its kinds.
    /// </summary>
    public abstract class AbstractAutorizzazione
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string NumeroAutorizzazione { get; set; }
        public DateTime? DataAutorizzazione { get; set; }
        public DateTime? DataFineAutorizzazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public int? Quantita { get; set; }
        public string Note { get; set; }
    }
}
