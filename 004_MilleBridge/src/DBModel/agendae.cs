/*
 * Plain data holder with only properties. rowid, data_upd and time_last have the same names and
 * types as the matching properties of agenda, while cargo and nome are extra strings.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class agendae
	{		
	
		public string rowid { get; set; }
		
	
		public  string cargo { get; set; }
		
	
		public  string nome { get; set; }
		
	
		public  DateTime data_upd { get; set; }
		
	
		public  DateTime time_last { get; set; }			
	}
}
