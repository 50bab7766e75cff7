using System;

namespace Beans
{
    /// <summary>Nota AIFA/SSN che regola la prescrivibilità di un farmaco.</summary>
    public class NotaSSN
    {
        public string Id { get; set; }
        public string Nota { get; set; }
        public string Descrizione { get; set; }
        public string Legge { get; set; }
        /// <summary>La prescrizione chiede conferma; DettaglioConferma è il testo da mostrare.</summary>
        public bool Conferma { get; set; }
        public string DettaglioConferma { get; set; }
        public bool Attivo { get; set; }
        public bool OnRegistroUsl { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
