using Newtonsoft.Json;

namespace DrariDor
{
    /// <summary>
    /// Configurazione dell'host remoto del servizio DrariDor (/host/configuration/get.do): le
    /// stesse impostazioni che il servizio tiene nel registro sotto
    /// SOFTWARE\Elvetia-Dedalus\DrariDor.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Indirizzo base del server di aggiornamento (cataloghi, tabelle di sistema, PharmaBook).
        /// </summary>
        [JsonProperty("url_pharma_book")]
        public string UrlPharmaBook { get; set; }

        /// <summary>
        /// Timeout in millisecondi delle chiamate HTTP al server di aggiornamento.
        /// </summary>
        [JsonProperty("http_timeout_pharma_book")]
        public int HttpTimeoutPharmaBook { get; set; }

        /// <summary>
        /// Timeout in secondi dei comandi sul database durante l'installazione degli aggiornamenti.
        /// </summary>
        [JsonProperty("db_timeout_pharma_book")]
        public int DbTimeoutPharmaBook { get; set; }
    }
}
