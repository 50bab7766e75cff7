/*
 * Settable record of five strings and two DateTime stamps; tipo and codice are separate strings,
 * and nothing here combines or validates them.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_tbl_generica
    { 
		 public string tipo {get;set;}
		 public string codice {get;set;}
		 public string descrizione {get;set;}
		 public string estesa {get;set;}
		 public string record_attivo {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
