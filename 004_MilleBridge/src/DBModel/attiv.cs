/*
 * Plain data holder with only properties. cancellato is a string, not a bool, so it accepts any
 * text.
 */
using System;

namespace MilleBridge.DBModel
{

	public class attiv
	{
		
	
		public  string so_code { get; set; }
		
	
		public  string so_descr { get; set; }
		
	
		public  DateTime data_upd { get; set; }
		
	
		public  string cancellato { get; set; }
		
	}
}
