/*
 * Plain data holder with only properties. ce_inimal and ce_ripe are nullable and may be empty, and
 * stampato and code_testo also appear as strings in cart_consig.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class cart_certif
	{				
	
		public  string codice { get; set; }
				
	
		public DateTime data_open { get; set; }
				
	
		public DateTime data_upd { get; set; }
				
	
		public DateTime time_last { get; set; }
				
	
		public  string rowid { get; set; }
				
	
		public string ora { get; set; }
				
	
		public  string userid { get; set; }
				
	
		public string pb_code { get; set; }
				
	
		public string ce_des { get; set; }
				
	
		public  string ce_progn { get; set; }
				
	
		public string ce_memo { get; set; }
				
	
		public string stampato { get; set; }
				
	
		public  string ce_code { get; set; }
				
	
		public DateTime? ce_inimal { get; set; }
				
	
		/// <summary>
		/// ce_ripe is int?, so null stays distinct from 0, whereas cart_accert's ac_ripe is a plain
		/// int.
		/// </summary>
		public int? ce_ripe { get; set; }
				
	
		public  string code_testo { get; set; }
		
	}
}
