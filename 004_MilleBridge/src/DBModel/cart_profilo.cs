/*
 * Holds one CART_PROFILO record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_PROFILO
	///</summary>
	public class  cart_profilo
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pa_grsang{get; set;}
		public string pa_rh{get; set;}
		/// <summary>
		/// pa_menarca through pa_ivg are non-nullable decimal, so an unset value reads as 0 and
		/// cannot be told apart from an entered zero.
		/// </summary>
		public decimal pa_menarca{get; set;}
		public decimal pa_gravid{get; set;}
		public decimal pa_abspo{get; set;}
		public decimal pa_menop{get; set;}
		public decimal pa_ivg{get; set;}
		/// <summary>
		/// pa_dseno and pa_dpap are nullable DateTime and read as null when unset, unlike the three
		/// record dates.
		/// </summary>
		public System.DateTime? pa_dseno{get; set;}
		public System.DateTime? pa_dpap{get; set;}
		public string wnote{get; set;}
		public string famprof{get; set;}
		public string feno{get; set;}
		public string menopchir{get; set;}
		public string nl_organi_mancanti{get; set;}
		/// <summary>
		/// nl_impianto1 to nl_impianto3 are three fixed string slots rather than a collection, so a
		/// fourth value has no place to go.
		/// </summary>
		public string nl_impianto1{get; set;}
		public string nl_impianto2{get; set;}
		public string nl_impianto3{get; set;}
		public string nl_donatore_org{get; set;}
		public string nl_donatore_flag{get; set;}
		public string nl_emergenza_short{get; set;}
	}
}
