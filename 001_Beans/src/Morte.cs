using System;

namespace Beans
{
    /// <summary>Decesso del paziente: data (con l'ora), codice e descrizione della causa.</summary>
    public class Morte
    {
        public DateTime Data { get; set; }
        public string CodiceCausa { get; set; }
        public string Descrizione { get; set; }
    }
}
