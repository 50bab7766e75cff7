/*
 * Row shape for a code mapping entry with an integer id. It holds a code type, catalogue, system,
 * LOINC, request and result codes, region and usl, accertamento_principale, codice_mw and two
 * timestamps.
 */
using System;

namespace MilleBridge.DBModel
{
    /// <summary>
    /// Tabella dei codici transcodificati
    /// </summary>
    public class transcod_referti
    {
        public int id { get; set; }
        /// <summary>
        /// Tipo Codice
        /// </summary>
        public string tipo_codice { get; set; }
        public string codice_catalogo { get; set; }
        public string codice_sistema { get; set; }
        public string codice_loinc { get; set; }
        public string codice_richiesta { get; set; }

        public string codice_risultato { get; set; }
        /// <summary>
        /// Regione
        /// </summary>
        public string regione { get; set; }
        public string usl { get; set; }
        public string accertamento_principale { get; set; }
        public string codice_mw { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so a row built without it holds DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime data_upd { get; set; }
        public DateTime time_last { get; set; }

    }
}
