/*
 * Holds one CPROBL record. It has no date members, and frequenza is a non-nullable int that reads
 * 0 when unset.
 */
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CPROBL
	///</summary>
	public class  cprobl
	{
		public string cp_mar{get; set;}
		public string cp_code{get; set;}
		public string cp_cod2{get; set;}
		public string cp_descr{get; set;}
		public string rowid{get; set;}
		public string mnemonico{get; set;}
		public string cp_orig{get; set;}
		public string cp_sinonimo{get; set;}
		public int frequenza{get; set;}
	}
}
