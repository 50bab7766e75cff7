/*
 * Holds one CART_VACCINI record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_VACCINI
	///</summary>
	public class  cart_vaccini
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		public string va_tipo{get; set;}
		public string va_note{get; set;}
		/// <summary>
		/// va_data and va_scad are nullable DateTime and va_rich is a nullable int, so all three
		/// read as null when unset; dose, lotto and the remaining members are strings.
		/// </summary>
		public System.DateTime? va_data{get; set;}
		public System.DateTime? va_scad{get; set;}
		public int? va_rich{get; set;}
		public string va_code{get; set;}
		public string co_codifa{get; set;}
		public string co_des{get; set;}
		/// <summary>
		/// fatto_io and flag_reazioni_avverse are strings, not bool.
		/// </summary>
		public string fatto_io{get; set;}
		public string dose{get; set;}
		public string lotto{get; set;}
		public string flag_reazioni_avverse{get; set;}
	}
}
