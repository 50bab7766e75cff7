/*
 * Row shape for one attribute value: table, attribute, code, region, value, description and oid
 * strings, plus data_upd and time_last timestamps.
 */
using System;

namespace MilleBridge.DBModel
{
    public class tbl_attributi
    {
        public String tabella { get; set; }
        public String attributo { get; set; }
        public String codice { get; set; }
        public String regione { get; set; }
        public String valore { get; set; }
        public String descrizione { get; set; }
        public String oid { get; set; }
        public DateTime data_upd { get; set; }
        public DateTime time_last { get; set; }
    }
}
