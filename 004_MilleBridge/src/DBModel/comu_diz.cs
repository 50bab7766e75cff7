/*
 * Holds one COMU_DIZ record. Unlike most types here, it has no codice, rowid or userid, and its
 * seven code members plus codecap are all strings.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///COMU_DIZ
	///</summary>
	public class  comu_diz
	{
		public string code1{get; set;}
		public string tipo{get; set;}
		public string codecap{get; set;}
		public string code2{get; set;}
		public string code3{get; set;}
		public string code4{get; set;}
		public string code5{get; set;}
		public string code6{get; set;}
		public string code7{get; set;}
		public string dbvdescr{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
	}
}
