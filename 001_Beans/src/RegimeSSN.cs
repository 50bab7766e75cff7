using System;

namespace Beans
{
    /// <summary>SSN regime (SSN table) of a drug: reimbursability and co-payment.</summary>
    public class RegimeSSN
    {
        public string Id { get; set; }
        public string Descrizione { get; set; }
        public string SiglaRegime { get; set; }
        public bool Attivo { get; set; }
        public bool Concedibile { get; set; }
        /// <summary>Co-payment percentage; 0 when not given.</summary>
        public int PercentualeTicket { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
