/*
 * Record of two string ids plus id_descrizione_interazione as Nullable<int>, which
 * mn_v_tbl_descrizione_interazioni declares as a non-nullable int.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_interazioni
    { 
		 public string id_principio_attivo_1 {get;set;}
		 public string id_principio_attivo_2 {get;set;}
		 public Nullable<int> id_descrizione_interazione {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
