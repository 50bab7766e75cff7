using System;

namespace Beans
{
    /// <summary>AIFA/SSN note governing the prescribability of a drug.</summary>
    public class NotaSSN
    {
        public string Id { get; set; }
        public string Nota { get; set; }
        public string Descrizione { get; set; }
        public string Legge { get; set; }
        /// <summary>The prescription asks for confirmation; DettaglioConferma is the text to show.</summary>
        public bool Conferma { get; set; }
        public string DettaglioConferma { get; set; }
        public bool Attivo { get; set; }
        public bool OnRegistroUsl { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
