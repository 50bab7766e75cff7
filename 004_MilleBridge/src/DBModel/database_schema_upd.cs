/*
 * Row shape for a stored schema file: its name, update date, raw bytes, major and minor numbers,
 * and a checksum.
 */
using System;

namespace MilleBridge.DBModel
{
    /// <summary>
    /// Bean di comodo per db_schema_upd
    /// </summary>
    public class database_schema_upd
    {
       public string file_name { get; set; }
        public DateTime data_upd { get; set; }
        public Byte[] blob_schema { get; set; }
        public int major { get; set; }
        public int minor { get; set; }

        public string checksum { get; set; }
    }
}
