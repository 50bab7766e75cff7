/*
 * Mirror of tab_acc, with the same property names in the same order and no logic; it differs only
 * in the type of acc_euro.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_acc_backup
    { 
		 public string rowid {get;set;}
		 public string co_tab_acc {get;set;}
		 public string acc_descr {get;set;}
		 public string acc_orig {get;set;}
		 public string acc_prn {get;set;}
		 public string acc_tipo {get;set;}
		 public string acc_norma {get;set;}
		 public string acc_costo {get;set;}
		 public string acc_status {get;set;}
		 public string acc_val_tipo {get;set;}
		 public string acc_costo_orig {get;set;}
		 /// <summary>
		 /// acc_help and acc_preparazione_help are non-nullable ints that read 0 when unset, as in
		 /// tab_acc.
		 /// </summary>
		 public int acc_help {get;set;}
		 public int acc_preparazione_help {get;set;}
		 public string acc_nt_descr {get;set;}
		 public string acc_nt_code {get;set;}
		 public string acc_nt_nota {get;set;}
		 public string acc_nt_dove {get;set;}
		 public string acc_flag {get;set;}
		 public string acc_nt_fonte {get;set;}
		 public string acc_nota_prep {get;set;}
		 public string acc_nota_profess {get;set;}
		 public string acc_abilitato {get;set;}
		 public string acc_prn_orig {get;set;}
		 public string acc_tipo_orig {get;set;}
		 public string acc_rem {get;set;}
		 public string acc_nt_rem_segue {get;set;}
		 public string acc_short {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 /// <summary>
		 /// Plain decimal, unlike the Nullable&lt;decimal&gt; in tab_acc, so it can never hold null
		 /// and reads 0 when unset; a null from tab_acc must be mapped to a value before
		 /// assignment, since .Value on null throws InvalidOperationException.
		 /// </summary>
		 public decimal acc_euro {get;set;}
	}
}
