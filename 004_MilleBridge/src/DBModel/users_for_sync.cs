/*
 * Row shape for a user to synchronise: name and surname, user id, regional code, address with
 * civico, city, cap and province, phones, email, ut_cf, the usl fields, ut_bn and two non-nullable
 * timestamps.
 */
using System;

namespace MilleBridge.DBModel
{
	public class users_for_sync
	{
		public String nomeuser { get; set; }
		public String userid { get; set; }
		public String codice_regionale { get; set; }
		public String indirizzo { get; set; }
		public String citta { get; set; }
		public String cap { get; set; }
		public String provincia { get; set; }
		public String telefono { get; set; }
		public String ut_cf { get; set; }
		public String ut_usl { get; set; }
		public DateTime data_upd { get; set; }
		public DateTime time_last { get; set; }
		public String email { get; set; }
		public String cognomeuser { get; set; }
		public String civico { get; set; }
		public String tel_cell { get; set; }
		public String distretto_usl { get; set; }
		public String ut_bn { get; set; }
	}
}
