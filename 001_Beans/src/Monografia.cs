using System;

namespace Beans
{
    /// <summary>Monograph of a drug: the text is its rows joined.</summary>
    public class Monografia
    {
        public string Id { get; set; }
        public string Testo { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
