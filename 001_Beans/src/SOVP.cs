using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Clinical record description (cart_descriz): a subjective, objective, assessment
    /// or plan diary entry, by Tipo.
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
