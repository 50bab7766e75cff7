/*
 * Plain data holder whose seven members (id, data_ext, patient_id, prescription_id, status, info
 * and dataset_version) repeat the names and types used in app_queue.
 */
using System;

namespace MilleBridge.DBModel
{
	public class app_queue_light
	{		       


        public Guid id { get; set; }
				
	
		public string data_ext { get; set; }
				
	
		public string patient_id { get; set; }
				
	
		public string prescription_id { get; set; }
				
	
		public int status { get; set; }
				
	
		public string info { get; set; }
				
	
		public string dataset_version { get; set; }
		
	}
}
