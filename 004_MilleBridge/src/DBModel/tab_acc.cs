/*
 * Wide settable record of mostly string properties, two ints, two DateTime stamps and a nullable
 * decimal, with no logic. tab_acc_backup declares the same names in the same order.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_acc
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
		 /// acc_help and acc_preparazione_help are non-nullable ints, so unset reads 0.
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
		 /// Nullable&lt;decimal&gt; here, while the same property in tab_acc_backup is a plain
		 /// decimal; copying a null value across needs an explicit default such as ?? 0.
		 /// </summary>
		 public Nullable<decimal> acc_euro {get;set;}
	}
}
