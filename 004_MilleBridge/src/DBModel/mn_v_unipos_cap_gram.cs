/*
 * Record combining codice_prodotto and an int id_principio_attivo with optional amounts, their
 * unit strings and two DateTime stamps.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_unipos_cap_gram
    { 
		 public string codice_prodotto {get;set;}
		 public int id_principio_attivo {get;set;}
		 public Nullable<int> n_unita_posologiche {get;set;}
		 /// <summary>
		 /// n_unita_capacita, n_unita_grammatura and percentuale_principio are
		 /// Nullable&lt;decimal&gt;, allowing fractions and null, while n_unita_posologiche is a
		 /// whole Nullable&lt;int&gt;.
		 /// </summary>
		 public Nullable<decimal> n_unita_capacita {get;set;}
		 public string unita_capacita {get;set;}
		 public Nullable<decimal> n_unita_grammatura {get;set;}
		 public string unita_grammatura {get;set;}
		 public Nullable<decimal> percentuale_principio {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
