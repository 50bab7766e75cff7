/*
 * Holds one CART_RIGHE_IMPEGNATIVE record. Apart from codice and rowid_imp, its fields reappear
 * with a riga_ prefix in cart_impegnative_con_righe.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_RIGHE_IMPEGNATIVE
	///</summary>
	public class  cart_righe_impegnative
	{
		public string codice{get; set;}
		public string rowid{get; set;}
		public int num_ordine{get; set;}
		public string rowid_imp{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public int num_pezzi{get; set;}
		public string rowid_tar{get; set;}
	}
}
