using System;
using Beans.Interface;

namespace Beans.Abstract
{
    /// <summary>
    /// Autorizzazione registrata per un paziente (cart_concessioni_pip / cart_scadenze): numero,
    /// date di autorizzazione e di scadenza, quantità massima e note. Concessioni, piani
    /// terapeutici e registri ne sono i tipi.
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
