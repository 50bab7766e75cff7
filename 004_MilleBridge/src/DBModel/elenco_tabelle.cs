/*
 * Holds one ELENCO_TABELLE record. Unlike most types here, data_upd and time_last are nullable, as
 * are data_aggiornamento and merge_indice, so all four read null when unset and need HasValue
 * checks.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///ELENCO_TABELLE
	///</summary>
	public class  elenco_tabelle
	{
		public string tabella{get; set;}
		public string tipo{get; set;}
		public string tableid{get; set;}
		public string versione{get; set;}
		public string descrizione{get; set;}
		public string chiave1{get; set;}
		public System.DateTime? data_aggiornamento{get; set;}
		public System.DateTime? data_upd{get; set;}
		public System.DateTime? time_last{get; set;}
		public string chiave2{get; set;}
		public string chiave3{get; set;}
		public int? merge_indice{get; set;}
		public string v_4{get; set;}
	}
}
