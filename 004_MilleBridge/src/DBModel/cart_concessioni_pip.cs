/*
 * Plain data holder with only properties. Unlike the other cart_ classes it has no data_open, ora
 * or pb_code. Its two authorisation dates and numero_massimo are nullable, so each may be absent.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class cart_concessioni_pip
	{				
	
		public  string codice { get; set; }
				
	
		public  string rowid { get; set; }
				
	
		public  string incent_code { get; set; }
				
	
		public  DateTime? data_autorizzazione { get; set; }
				
	
		public  string numero_autorizzazione { get; set; }
				
	
		public  DateTime? data_fine_autorizz { get; set; }
				
	
		public  int? numero_massimo { get; set; }
				
	
		public string note { get; set; }
				
	
		public string userid { get; set; }
				
	
		public DateTime data_upd { get; set; }
				
	
		public DateTime time_last { get; set; }
		
	}
}
