/*
 * Plain data holder for one record, with public auto-properties and no logic. giorno, data_upd and
 * time_last are non-nullable DateTime values, so when they are never set they read as
 * DateTime.MinValue.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class agenda
	{		
    
	
		public string agenda_id { get; set; }
				
	
		public string rowid { get; set; }
				
	
		public DateTime giorno { get; set; }
				
	
		public string ora { get; set; }
				
	
		public DateTime data_upd { get; set; }
				
	
		public DateTime time_last { get; set; }
				
	
		public string userid { get; set; }
				
	
		public string flag { get; set; }
				
	
		public string visto { get; set; }
				
	
		public  string allarme { get; set; }
				
	
		public  string tipo { get; set; }
				
	
		public  string codice { get; set; }
				
	
		public  string nota { get; set; }
		
	}

}
