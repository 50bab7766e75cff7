/*
 * Holds one CART_IMMAGINI record as plain auto-properties; it is also the base type of
 * cart_immagini_con_fascicolo, so any property added or changed here appears in that type too.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
using Eu.Teltaza.MilleCommons.Utility;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_IMMAGINI
	///</summary>
	public class  cart_immagini
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string tabella{get; set;}
		public string indirizzo{get; set;}
		public int numero{get; set;}
		public string note{get; set;}
		public string tipo{get; set;}
		public string dati{get; set;}
	}
}
