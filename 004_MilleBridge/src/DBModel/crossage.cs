/*
 * Holds one CROSSAGE record: agenda_id, userid and rowid as strings, plus two non-nullable
 * DateTime members.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CROSSAGE
	///</summary>
	public class  crossage
	{
		public string agenda_id{get; set;}
		public string userid{get; set;}
		public string rowid{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
	}
}
