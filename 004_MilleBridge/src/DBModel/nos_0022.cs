/*
 * Mutable record declaring the same properties as nos_002, in the same order, except that cod_fam
 * is absent; there is no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class nos_0022
    { 
		 public string codice {get;set;}
		 /// <summary>
		 /// data_open, data_upd and time_last cannot be null, so an unassigned one reads
		 /// DateTime.MinValue rather than signalling a missing value.
		 /// </summary>
		 public System.DateTime data_open {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string rowid {get;set;}
		 public string ora {get;set;}
		 public string userid {get;set;}
		 public string pa_medi {get;set;}
		 public string pa_ind {get;set;}
		 public string pa_cit {get;set;}
		 public string pa_cit_codice {get;set;}
		 public string pa_cap {get;set;}
		 public string pa_pro {get;set;}
		 public string pa_tel {get;set;}
		 public string pa_istr {get;set;}
		 public string pa_usl {get;set;}
		 public string pa_uslcode {get;set;}
		 public string pa_invciv {get;set;}
		 public string pa_invgue {get;set;}
		 public string pa_invlav {get;set;}
		 public string pa_sermil {get;set;}
		 public string pa_ini {get;set;}
		 public string pa_flash {get;set;}
		 public string id_lock {get;set;}
		 /// <summary>
		 /// time_lock, pa_dscelta and pa_drevoca are Nullable&lt;DateTime&gt;; use HasValue before
		 /// .Value.
		 /// </summary>
		 public Nullable<System.DateTime> time_lock {get;set;}
		 public string pa_sciv {get;set;}
		 public Nullable<System.DateTime> pa_dscelta {get;set;}
		 public Nullable<System.DateTime> pa_drevoca {get;set;}
		 /// <summary>
		 /// comu_resid follows pa_drevoca directly here because cod_fam is not declared, so a
		 /// positional copy from nos_002 would shift every later field by one.
		 /// </summary>
		 public string comu_resid {get;set;}
		 public string resid_codice {get;set;}
		 public string resid_cap {get;set;}
		 public string resid_indi {get;set;}
		 public string refer_1_nome_cogn {get;set;}
		 public string refer_1_indirizzo {get;set;}
		 public string refer_1_telefono {get;set;}
		 public string email {get;set;}
		 public string resid_pro {get;set;}
		 public string resid_civico {get;set;}
		 public string domi_civico {get;set;}
		 public string tel_cell {get;set;}
		 public string motivo_revoca {get;set;}
		 public string revoca_o_sosp {get;set;}
		 public string pa_usl_pro {get;set;}
		 public string pa_usl_distr {get;set;}
		 public string app_usl {get;set;}
		 public string app_usl_pro {get;set;}
		 public string app_usl_distr {get;set;}
	}
}
