using System;

namespace Beans
{
    /// <summary>Regime SSN (tabella SSN) di un farmaco: concedibilità e ticket.</summary>
    public class RegimeSSN
    {
        public string Id { get; set; }
        public string Descrizione { get; set; }
        public string SiglaRegime { get; set; }
        public bool Attivo { get; set; }
        public bool Concedibile { get; set; }
        /// <summary>Percentuale di ticket; 0 quando non indicata.</summary>
        public int PercentualeTicket { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
