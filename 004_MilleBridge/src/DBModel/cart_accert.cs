/*
 * Plain data holder that shares codice, data_open, data_upd, time_last, rowid, ora, userid and
 * pb_code with cart_certif, cart_consig and cart_descriz. Almost every other value is a string.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class cart_accert
	{				
	
		public string codice { get; set; }
				
	
		public  DateTime data_open { get; set; }
				
	
		public  DateTime data_upd { get; set; }
				
	
		public  DateTime time_last { get; set; }
				
	
		public  string rowid { get; set; }
				
	
		public  string ora { get; set; }
				
	
		public  string userid { get; set; }
				
	
		public  string pb_code { get; set; }
				
	
		public  string ac_des { get; set; }
				
	
		public  string ac_val { get; set; }
				
	
		public  string ac_mem { get; set; }
				
	
		public  string ac_ese { get; set; }
				
	
		public  string ac_tipo { get; set; }
				
	
		public  string num_ese { get; set; }
				
	
		public  string ac_prn { get; set; }
				
	
		public  string ac_prezzo { get; set; }
				
	
		public  string ac_query { get; set; }
				
	
		public  string stampato { get; set; }
				
	
		public  string ac_out { get; set; }
				
	
		public  string ac_paga { get; set; }
				
	
		public  string ac_scad { get; set; }
				
	
		/// <summary>
		/// ac_ripe is a non-nullable int, unlike ce_ripe and cg_ripe, which are int?, so an unset
		/// value here reads as 0.
		/// </summary>
		public int ac_ripe { get; set; }
				
	
		public  string ac_code { get; set; }
				
	
		public  string ac_nt_code { get; set; }
				
	
		public  string ac_nt_fonte { get; set; }
				
	
		public  string ac_norma { get; set; }
				
	
		public  string ac_um { get; set; }
				
	
		public  string indotto { get; set; }
				
	
		public  string cod_ese { get; set; }
				
	
		public  string codificato { get; set; }
				
	
		public  string rowid_master { get; set; }
				
	
		/// <summary>
		/// euro is the only decimal in this class; ac_prezzo is a string, so it has no numeric
		/// type.
		/// </summary>
		public  decimal euro { get; set; }
				
	
		public  string ur_pb_id { get; set; }
				
	
		/// <summary>
		/// data_richiesta is the only nullable DateTime in this class, so it alone may hold no
		/// date.
		/// </summary>
		public  DateTime? data_richiesta { get; set; }
				
	
		public  string evidenza_referto { get; set; }
				
	
		public  string ritornato { get; set; }
		
	}
}
