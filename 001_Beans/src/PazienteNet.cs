using System;

namespace Beans
{
    /// <summary>
    /// Riga della ricerca dei pazienti in rete (medicina di gruppo/AFT). Le proprietà prendono il
    /// nome delle colonne della query (MilleBridgeUtility.DataReaderMapToList le assegna per nome,
    /// senza conversioni), quindi i tipi sono quelli che il database restituisce.
    /// </summary>
    public class PazienteNet
    {
        public string Codice { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string Codice_fiscale { get; set; }
        public DateTime? Nascita { get; set; }

        /// <summary>Medico titolare del paziente.</summary>
        public string Userid { get; set; }
        public string Nomeuser { get; set; }
        public string Cognomeuser { get; set; }
        public string CfMedico { get; set; }

        /// <summary>
        /// Livello di privacy più alto attivo: 0 nessuno, 1 titolare, 2 collaboratori, 3 esterni.
        /// </summary>
        public int Privacy { get; set; }
        public string IdMedicoRichiedente { get; set; }
        public string TipoConvenzione { get; set; }
        public DateTime? DataRevoca { get; set; }
        public DateTime? DataDecesso { get; set; }
    }
}
