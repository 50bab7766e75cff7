/*
 * Row shape for tab_loinc: a LOINC code and its description, the string fields elemento, metodo,
 * tempo, proprieta, scala, tipo_metodo and unita_misura, and two DateTime stamps.
 */
using System;

namespace MilleBridge.DBModel
{
    public class tab_loinc
    {
        public String codice_loinc { get; set; }
        public String descrizione { get; set; }
        public String elemento { get; set; }
        public String metodo { get; set; }
        public String tempo { get; set; }
        public String proprieta { get; set; }
        public String scala { get; set; }
        public String tipo_metodo { get; set; }
        public String unita_misura { get; set; }
        public DateTime data_upd { get; set; }
        public DateTime time_last { get; set; }
    }
}
