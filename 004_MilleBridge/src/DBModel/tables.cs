/*
 * Settable record of strings, three nullable DateTime values and a nullable int, with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tables
    { 
		 public string tabella {get;set;}
		 public string tipo {get;set;}
		 public string tableid {get;set;}
		 public string versione {get;set;}
		 public string descrizione {get;set;}
		 public string chiave1 {get;set;}
		 public Nullable<System.DateTime> data_aggiornamento {get;set;}
		 /// <summary>
		 /// data_upd and time_last are Nullable&lt;DateTime&gt; here, unlike in users or phone,
		 /// where they are plain DateTime and cannot be null.
		 /// </summary>
		 public Nullable<System.DateTime> data_upd {get;set;}
		 public Nullable<System.DateTime> time_last {get;set;}
		 public string chiave2 {get;set;}
		 public string chiave3 {get;set;}
		 public Nullable<int> merge_indice {get;set;}
		 public string v_4 {get;set;}
	}
}
