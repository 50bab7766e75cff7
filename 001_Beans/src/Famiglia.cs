using System;

namespace Beans
{
    /// <summary>Nucleo familiare (tabella famiglie): codice famiglia e nota.</summary>
    public class Famiglia
    {
        public string Id { get; set; }
        public string Info { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
