using Newtonsoft.Json;

namespace DrariDor
{
    /// <summary>
    /// Remote host configuration of the DrariDor service (/host/configuration/get.do): the
    /// same settings the service keeps in the registry under
    /// SOFTWARE\Elvetia-Dedalus\DrariDor.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Base address of the update server (catalogues, system tables, PharmaBook).
        /// </summary>
        [JsonProperty("url_pharma_book")]
        public string UrlPharmaBook { get; set; }

        /// <summary>
        /// Timeout in milliseconds of the HTTP calls to the update server.
        /// </summary>
        [JsonProperty("http_timeout_pharma_book")]
        public int HttpTimeoutPharmaBook { get; set; }

        /// <summary>
        /// Timeout in seconds of the database commands while installing updates.
        /// </summary>
        [JsonProperty("db_timeout_pharma_book")]
        public int DbTimeoutPharmaBook { get; set; }
    }
}
