/*
 * Holds one CART_TERAP record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_TERAP
	///</summary>
	public class  cart_terap
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		public string co_codifa{get; set;}
		public string co_des{get; set;}
		public string co_prezzo{get; set;}
		public string te_npezzi{get; set;}
		public string po_des{get; set;}
		public string te_c_flag{get; set;}
		public string te_ese{get; set;}
		public string te_tipo{get; set;}
		public string num_ese{get; set;}
		public string te_attivo{get; set;}
		/// <summary>
		/// data_fine is a string, unlike the DateTime members, so it is not parsed or validated as
		/// a date here, and ordering it as text may differ from date order.
		/// </summary>
		public string data_fine{get; set;}
		public string te_query{get; set;}
		public string co_atc{get; set;}
		public string stampato{get; set;}
		public string te_fascia{get; set;}
		public string te_tipo_o{get; set;}
		public string te_fascia_o{get; set;}
		public string indotto{get; set;}
		public string cod_ese{get; set;}
		/// <summary>
		/// euro is a non-nullable decimal defaulting to 0, while co_prezzo is a string.
		/// </summary>
		public decimal euro{get; set;}
		public string ur_pb_id{get; set;}
		/// <summary>
		/// durata and somm_die are nullable int, each paired with a string unit member
		/// (tipo_durata, unita_per_somm) that nothing here ties to it.
		/// </summary>
		public int? durata{get; set;}
		public string tipo_durata{get; set;}
		public int? somm_die{get; set;}
		public string unita_per_somm{get; set;}
	}
}
