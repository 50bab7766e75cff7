/*
 * Holds one CONTATORI record: a string riga_id, an int contatore that defaults to 0, and data_upd.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CONTATORI
	///</summary>
	public class  contatori
	{
		public string riga_id{get; set;}
		public int contatore{get; set;}
		public System.DateTime data_upd{get; set;}
	}
}
