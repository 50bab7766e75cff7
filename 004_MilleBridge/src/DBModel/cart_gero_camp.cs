/*
 * Holds one CART_GERO_CAMP record as a flat set of auto-properties with no logic; callers fill and
 * read each property directly. Apart from the three DateTime members, every value is typed as
 * string, including peso, statura and the score-like totals, so any arithmetic or comparison needs
 * parsing by the caller. The properties fall into prefixed groups (adl_, iadl_, depr_, spmsq_,
 * siteco_), each closed by its own _completa member. A standalone scheda_completa member sits at
 * the end.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_GERO_CAMP
	///</summary>
	public class  cart_gero_camp
	{
		public string codice{get; set;}
		/// <summary>
		/// data_open, data_upd and time_last are non-nullable DateTime, so an unset value reads as
		/// DateTime.MinValue rather than null, and a caller cannot tell a missing date from that
		/// default.
		/// </summary>
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		/// <summary>
		/// ora is a string kept separate from the DateTime members; nothing here combines the two.
		/// </summary>
		public string ora{get; set;}
		public string userid{get; set;}
		public string ris_ipo_orto{get; set;}
		public string peso{get; set;}
		public string statura{get; set;}
		public string dentatura{get; set;}
		public string cavo_orale{get; set;}
		public string vista_deficit{get; set;}
		public string udito_deficit{get; set;}
		public string mobilita{get; set;}
		public string mobil_altro{get; set;}
		public string ulc_decubito{get; set;}
		public string ulc_decub_sede{get; set;}
		public string incontinenza{get; set;}
		public string stato_mentale{get; set;}
		public string vacc_tetanica{get; set;}
		public string vacc_influenza{get; set;}
		public string vacc_pneumococco{get; set;}
		public string adl_bagno{get; set;}
		public string adl_vestirsi{get; set;}
		public string adl_servizi{get; set;}
		public string adl_spostamenti{get; set;}
		public string adl_continenza{get; set;}
		public string adl_alimentazione{get; set;}
		public string adl_valutazione{get; set;}
		public string adl_val_str{get; set;}
		public string adl_completa{get; set;}
		public string iadl_telefono{get; set;}
		public string iadl_acquisti{get; set;}
		public string iadl_mezzi{get; set;}
		public string iadl_farmaci{get; set;}
		public string iadl_denaro{get; set;}
		public string iadl_somma{get; set;}
		public string iadl_val_str{get; set;}
		public string iadl_completa{get; set;}
		/// <summary>
		/// The depr_ numbers are not contiguous (1 to 4, 7 to 10, 12, 14, 15, 17, 21 to 23), so
		/// code that walks these properties by number cannot assume a continuous range.
		/// </summary>
		public string depr_1{get; set;}
		public string depr_2{get; set;}
		public string depr_3{get; set;}
		public string depr_4{get; set;}
		public string depr_7{get; set;}
		public string depr_8{get; set;}
		public string depr_9{get; set;}
		public string depr_10{get; set;}
		public string depr_12{get; set;}
		public string depr_14{get; set;}
		public string depr_15{get; set;}
		public string depr_17{get; set;}
		public string depr_21{get; set;}
		public string depr_22{get; set;}
		public string depr_23{get; set;}
		/// <summary>
		/// depr_punteggio, like iadl_somma and spmsq_num_errori, is a string, not a number, so
		/// totals must be parsed before any comparison or sum.
		/// </summary>
		public string depr_punteggio{get; set;}
		public string depr_val_str{get; set;}
		public string depr_completa{get; set;}
		/// <summary>
		/// spmsq_1 through spmsq_10 form an unbroken run, unlike the depr_ set above.
		/// </summary>
		public string spmsq_1{get; set;}
		public string spmsq_2{get; set;}
		public string spmsq_3{get; set;}
		public string spmsq_4{get; set;}
		public string spmsq_5{get; set;}
		public string spmsq_6{get; set;}
		public string spmsq_7{get; set;}
		public string spmsq_8{get; set;}
		public string spmsq_9{get; set;}
		public string spmsq_10{get; set;}
		public string spmsq_istruzione{get; set;}
		public string spmsq_num_errori{get; set;}
		public string spmsq_val_str{get; set;}
		public string spmsq_completa{get; set;}
		public string siteco_abitativa{get; set;}
		public string siteco_familiare{get; set;}
		public string siteco_sociale{get; set;}
		public string siteco_economica{get; set;}
		public string riass_ind_prog_ass{get; set;}
		public string siteco_completa{get; set;}
		public string condfisica_completa{get; set;}
		public string problema_1{get; set;}
		public string problema_2{get; set;}
		public string problema_3{get; set;}
		public string terapia_1{get; set;}
		public string terapia_2{get; set;}
		public string terapia_3{get; set;}
		public string anamn_cadute{get; set;}
		public string scheda_completa{get; set;}
	}
}
