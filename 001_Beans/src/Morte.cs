using System;

namespace Beans
{
    /// <summary>Patient's death: date (with time), code and description of the cause.</summary>
    public class Morte
    {
        public DateTime Data { get; set; }
        public string CodiceCausa { get; set; }
        public string Descrizione { get; set; }
    }
}
