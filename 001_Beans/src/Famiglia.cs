using System;

namespace Beans
{
    /// <summary>Household (famiglie table): family code and note.</summary>
    public class Famiglia
    {
        public string Id { get; set; }
        public string Info { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
