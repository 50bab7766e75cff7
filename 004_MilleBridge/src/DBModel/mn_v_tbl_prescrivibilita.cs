/*
 * Settable record of string properties, one optional int count and two DateTime stamps, with no
 * logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_tbl_prescrivibilita
    { 
		 public string id_prescrivibilita {get;set;}
		 public string descrizione {get;set;}
		 public string des_estesa {get;set;}
		 public string record_attivo {get;set;}
		 public string fotocopie_allegate {get;set;}
		 /// <summary>
		 /// Nullable&lt;int&gt;: null means no value was set, which differs from an explicit 0.
		 /// </summary>
		 public Nullable<int> max_pezzi {get;set;}
		 public string multiprescrivibile {get;set;}
		 public string fleboclisi {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
