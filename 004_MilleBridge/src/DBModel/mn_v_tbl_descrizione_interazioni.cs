/*
 * Record pairing a non-nullable int id_descrizione_interazione with descrizione_interazione text
 * and two DateTime stamps.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_tbl_descrizione_interazioni
    { 
		 public int id_descrizione_interazione {get;set;}
		 public string descrizione_interazione {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
