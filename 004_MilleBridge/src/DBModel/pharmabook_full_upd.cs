/*
 * Row shape carrying one table's content as a base-64 string, with its update date, region code
 * and setup version.
 */
using System;

namespace MilleBridge.DBModel
{
	public class pharmabook_full_upd
	{
		public string nome_tabella { get; set; }
		public string stream_base_64 { get; set; }
		public DateTime data_upd { get; set; }
		public string codice_regione { get; set; }
		public string versione_setup { get; set; }
	}
}
