/*
 * Plain data holder with only properties. data_inizio and data_fine are nullable DateTime and may
 * hold no value, while data_open, data_upd and time_last always hold one.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class autorizzazioni
	{
		
	
		public string codice { get; set; }
		
	
		public string tipo { get; set; }
		
	
		public string attivata { get; set; }
		
	
		public string minorenne { get; set; }
		
	
		public DateTime data_open { get; set; }
		
	
		public string userid { get; set; }
		
	
		public DateTime data_upd { get; set; }
		
	
		public DateTime time_last { get; set; }
		
	
		public DateTime?  data_inizio { get; set; }
		
	
		public DateTime? data_fine { get; set; }
		
	}
}
