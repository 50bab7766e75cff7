/*
 * Holds one FARMA record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///FARMA
	///</summary>
	public class  farma
	{
		public string co_codifa{get; set;}
		public string co_des{get; set;}
		public string ditta{get; set;}
		public string co_atc{get; set;}
		public string note_ssn{get; set;}
		public string classe{get; set;}
		public string um{get; set;}
		public string caratteris{get; set;}
		public string obblig{get; set;}
		public string forma{get; set;}
		public string contenitor{get; set;}
		public string tipo_prod{get; set;}
		public string co_tiporic{get; set;}
		public string stupef{get; set;}
		/// <summary>
		/// co_prezzo and euro_pz1 are strings while max_ri_euro is a non-nullable decimal
		/// defaulting to 0, so only max_ri_euro can be used in arithmetic without parsing.
		/// </summary>
		public string co_prezzo{get; set;}
		public string co_tabssn{get; set;}
		public string prescriv{get; set;}
		public string temperatur{get; set;}
		public string gruppo_ter{get; set;}
		/// <summary>
		/// co_attivo and cancellato are strings, not bool, so which values mean what is left to the
		/// caller.
		/// </summary>
		public string co_attivo{get; set;}
		public string prima_reg{get; set;}
		public string commercio{get; set;}
		public string particolar{get; set;}
		public string cod_mono{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string cancellato{get; set;}
		public decimal max_ri_euro{get; set;}
		public string euro_pz1{get; set;}
	}
}
