/*
 * Holds one CART_RIABIL record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_RIABIL
	///</summary>
	public class  cart_riabil
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		public string ri_des{get; set;}
		public string ri_qta{get; set;}
		public string ri_sede{get; set;}
		public string ri_ese{get; set;}
		public string ri_tipo{get; set;}
		public string num_ese{get; set;}
		public string ri_prn{get; set;}
		/// <summary>
		/// ri_costo is a string while euro is a non-nullable decimal defaulting to 0; the two are
		/// independent, and nothing here keeps them in step.
		/// </summary>
		public string ri_costo{get; set;}
		public string ri_query{get; set;}
		public string stampato{get; set;}
		public string ri_code{get; set;}
		public string ri_co_sede{get; set;}
		public string ri_nt_code{get; set;}
		public string ri_nt_fonte{get; set;}
		public string indotto{get; set;}
		/// <summary>
		/// cod_ese, num_ese, pb_code, indotto, stampato, euro and ur_pb_id also appear with the
		/// same names in cart_terap.
		/// </summary>
		public string cod_ese{get; set;}
		public decimal euro{get; set;}
		public string ur_pb_id{get; set;}
	}
}
