/*
 * Holds one MILLE_TESTI record. biblioteca is a non-nullable int defaulting to 0, testo_ripe is a
 * nullable int, and rtf and ini hold their content as plain strings.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///MILLE_TESTI
	///</summary>
	public class  mille_testi
	{
		public string rowid{get; set;}
		public string tipo{get; set;}
		public string titolo{get; set;}
		public string flag_attivo{get; set;}
		public string rtf{get; set;}
		public string ini{get; set;}
		public int biblioteca{get; set;}
		public string code_reg{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string code_testo{get; set;}
		public int? testo_ripe{get; set;}
	}
}
