using System;

namespace Beans
{
    /// <summary>
    /// Row of the network patient search (group practice/AFT). The properties take the
    /// names of the query columns (MilleBridgeUtility.DataReaderMapToList assigns them by name,
    /// without conversions), so the types are those the database returns.
    /// </summary>
    public class PazienteNet
    {
        public string Codice { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string Codice_fiscale { get; set; }
        public DateTime? Nascita { get; set; }

        /// <summary>The patient's holder doctor.</summary>
        public string Userid { get; set; }
        public string Nomeuser { get; set; }
        public string Cognomeuser { get; set; }
        public string CfMedico { get; set; }

        /// <summary>
        /// Highest active privacy level: 0 none, 1 holder, 2 associates, 3 external.
        /// </summary>
        public int Privacy { get; set; }
        public string IdMedicoRichiedente { get; set; }
        public string TipoConvenzione { get; set; }
        public DateTime? DataRevoca { get; set; }
        public DateTime? DataDecesso { get; set; }
    }
}
