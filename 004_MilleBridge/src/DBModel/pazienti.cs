/*
 * Plain data holder with only properties. Its members from codice_fiscale to cognome_sposata match
 * pazienti_nos02 by name and type, while data_upd, time_last, data_open, ora, userid and flag
 * appear only here of the two.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class pazienti
	{				
	
		public string codice { get; set; }
				
	
		public  DateTime data_upd { get; set; }
				
	
		public  DateTime time_last { get; set; }
				
	
		public  DateTime data_open { get; set; }
				
	
		public  string ora { get; set; }
				
	
		public  string userid { get; set; }
				
	
		public  string flag { get; set; }
				
	
		public string codice_fiscale { get; set; }
				
	
		public  string cognome { get; set; }
				
	
		public  string comune_di_nascita { get; set; }
				
	
		public string codice_comune_nasc { get; set; }
				
	
		/// <summary>
		/// decesso and nascita are nullable DateTime, so either may be absent, and ora_decesso is
		/// held as a separate string rather than inside the DateTime.
		/// </summary>
		public DateTime? decesso { get; set; }
				
	
		public  string external_code { get; set; }
				
	
		public DateTime? nascita { get; set; }
				
	
		public string nome { get; set; }
				
	
		public  string ora_decesso { get; set; }
				
	
		public  string provincia_nascita { get; set; }
				
	
		public string sesso { get; set; }
				
	
		public  string titolo { get; set; }
				
	
		public  string pa_cmorte { get; set; }
				
	
		public  string pa_codmor { get; set; }
				
	
		public string pa_convenzione { get; set; }
				
	
		public  string pa_religio { get; set; }
				
	
		public  string pa_cod_lingua { get; set; }
				
	
		public  string prv_autorizz { get; set; }
				
	
		public  string prv_nota { get; set; }
				
	
		public  string cognome_sposata { get; set; }
			
	}
}
