/*
 * Holds one CART_IMPEGNATIVE record as plain auto-properties with no logic.
 * cart_impegnative_con_righe declares the same list again instead of deriving from this class, so
 * a property added or retyped here is not picked up there and must be changed in both. Apart from
 * the three DateTime members, all values are strings, including eta_r and totale_conf.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_IMPEGNATIVE
	///</summary>
	public class  cart_impegnative
	{
		public string codice{get; set;}
		public string rowid{get; set;}
		/// <summary>
		/// The three DateTime members are non-nullable, so an unset value is DateTime.MinValue, not
		/// null.
		/// </summary>
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string userid{get; set;}
		public string titolare_id{get; set;}
		public string prescrittore_id{get; set;}
		public string eta_r{get; set;}
		public string marca_a{get; set;}
		public string marca_r{get; set;}
		public string cod_ese{get; set;}
		public string num_ese{get; set;}
		public string num_ese_r{get; set;}
		public string icd9_ese{get; set;}
		public string tipo_operaz{get; set;}
		public string id_imp{get; set;}
		public string concessi_ssn{get; set;}
		public string motivo{get; set;}
		public string sintesi{get; set;}
		public string commento{get; set;}
		public string urgenza{get; set;}
		public string marca_non_esente{get; set;}
		public string marca_stampa_pc{get; set;}
		public string marca_sra_s{get; set;}
		public string marca_sra_r{get; set;}
		public string marca_sra_a{get; set;}
		/// <summary>
		/// The marca_urg_ flags are four separate strings (b, d, p, u) rather than one value, so
		/// each is set and read on its own.
		/// </summary>
		public string marca_urg_b{get; set;}
		public string marca_urg_d{get; set;}
		public string marca_urg_p{get; set;}
		public string marca_urg_u{get; set;}
		public string nota_1{get; set;}
		public string nota_2{get; set;}
		public string otto_per_regione{get; set;}
		public string prelievo{get; set;}
		public string sigla_pr_asl{get; set;}
		public string tipo_ricetta{get; set;}
		public string totale_conf{get; set;}
		public string retro_cod_ist{get; set;}
		public string retro_num_id_pers{get; set;}
		public string retro_num_tessera{get; set;}
		public string retro_stato_estero{get; set;}
	}
}
