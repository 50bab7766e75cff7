/*
 * Data holder starting with a codice_prodotto string, followed by two optional decimals, string
 * code fields and two DateTime stamps; no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_prodotti_fast
    { 
		 public string codice_prodotto {get;set;}
		 /// <summary>
		 /// euro_pz1 and max_ri_eur are Nullable&lt;decimal&gt;, so a missing amount is null rather
		 /// than 0; read them with HasValue or ?? before arithmetic.
		 /// </summary>
		 public Nullable<decimal> euro_pz1 {get;set;}
		 public Nullable<decimal> max_ri_eur {get;set;}
		 public string note_ssn {get;set;}
		 public string classe {get;set;}
		 public string co_tiporic {get;set;}
		 public string co_tabssn {get;set;}
		 public string prescriv {get;set;}
		 public string commercio {get;set;}
		 public string particolar {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
