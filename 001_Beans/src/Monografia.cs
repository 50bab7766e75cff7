using System;

namespace Beans
{
    /// <summary>Monografia di un farmaco: il testo è l'unione delle sue righe.</summary>
    public class Monografia
    {
        public string Id { get; set; }
        public string Testo { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
