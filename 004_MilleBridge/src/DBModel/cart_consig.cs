/*
 * Plain data holder with the shared cart_ members codice, rowid, ora, userid and pb_code plus
 * three non-nullable dates. cg_ripe is int? and may be null, and every other value is a string.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class cart_consig
	{				
	
		public  string codice { get; set; }
				
	
		public DateTime data_open { get; set; }
				
	
		public DateTime data_upd { get; set; }
				
	
		public DateTime time_last { get; set; }
				
	
		public  string rowid { get; set; }
				
	
		public string ora { get; set; }
				
	
		public string userid { get; set; }
				
	
		public string pb_code { get; set; }
				
	
		public string cg_des { get; set; }
				
	
		public string stampato { get; set; }
				
	
		public int? cg_ripe { get; set; }
				
	
		public  string cg_code { get; set; }
				
	
		public string code_testo { get; set; }
		
	}
}
