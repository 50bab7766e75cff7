/*
 * Plain data holder with only properties: a Guid id, an int status and two bool flags, with every
 * other value a string or a non-nullable DateTime. app_queue_light holds a subset of these members
 * with the same names and types.
 */
using System;

namespace MilleBridge.DBModel
{
	public class app_queue
	{				
	
		public Guid id { get; set; }
				
	
		public string data_ext { get; set; }
				
	
		public  string data_int { get; set; }
				
	
		public string print_buffer { get; set; }
				
	
		public string patient_id { get; set; }
				
	
		public  string prescription_id { get; set; }
				
	
		/// <summary>
		/// status is a plain int with no enum or range check here, so any integer is accepted.
		/// </summary>
		public int status { get; set; }
				
	
		public  string iup { get; set; }
				
	
		public  string nre { get; set; }
				
	
		public  string note { get; set; }
				
	
		public  string dataset_version { get; set; }
				
	
		public string project_name { get; set; }
				
	
		public DateTime date_upd { get; set; }
				
	
		public DateTime time_last { get; set; }
				
	
		public string concessossn { get; set; }
				
	
		public  string titolarecf { get; set; }
				
	
		public string titolarenome { get; set; }
				
	
		public bool printed { get; set; }
				
	
		public  bool printed_by_sender { get; set; }
				
	
		public string sender_id { get; set; }
				
	
		public string receiver_id { get; set; }
				
	
		public string info { get; set; }
		
	}
}
