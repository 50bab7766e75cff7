/*
 * Holds one CART_IMPEGNATIVE_CON_RIGHE record. Its properties are the same as those of
 * cart_impegnative, declared again rather than inherited, followed by riga_ members that match
 * cart_righe_impegnative's rowid, num_ordine, data_upd, time_last, num_pezzi and rowid_tar. Each
 * instance holds one header and one line, so a header with several lines appears as several
 * instances that repeat the header values.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
using Eu.Teltaza.MilleCommons.Utility;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_IMPEGNATIVE_CON_RIGHE
	///</summary>
	public class  cart_impegnative_con_righe
	{
		public string codice{get; set;}
		public string rowid{get; set;}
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
		/// <summary>
		/// The riga_ group has no counterpart for the codice or rowid_imp of
		/// cart_righe_impegnative; the line is tied to its header only by sitting in the same
		/// instance.
		/// </summary>
		public string riga_rowid{get; set;}
		/// <summary>
		/// riga_num_ordine and riga_num_pezzi are non-nullable int, so an instance built without
		/// line data shows 0 there, and riga_data_upd and riga_time_last show DateTime.MinValue.
		/// </summary>
		public int riga_num_ordine{get; set;}
		public System.DateTime riga_data_upd{get; set;}
		public System.DateTime riga_time_last{get; set;}
		public int riga_num_pezzi{get; set;}
		public string riga_rowid_tar{get; set;}
	}
}
