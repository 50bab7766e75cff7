/*
 * Holds one FAMIGLIE record: cod_fam, notafam, code_capo and userid as strings, plus two
 * non-nullable DateTime members.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///FAMIGLIE
	///</summary>
	public class  famiglie
	{
		public string cod_fam{get; set;}
		public string notafam{get; set;}
		public string code_capo{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string userid{get; set;}
	}
}
