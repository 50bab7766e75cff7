using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Descrizione di cartella (cart_descriz): diario clinico di tipo soggettivo, obiettivo,
    /// valutazione o piano, secondo Tipo.
    /// </summary>
    public class SOVP
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string CodiceProblema { get; set; }
        public SOVPType? Tipo { get; set; }
        public string Descrizione { get; set; }
        public string InfoAggiuntive { get; set; }
        public DateTime? DataOpen { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
