/*
 * Mutable record of eight public auto-properties with no logic; unset strings stay null and the
 * two DateTime values stay DateTime.MinValue.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class galenici
    { 
		 public string riga_id {get;set;}
		 public string nome {get;set;}
		 public string codice_atc {get;set;}
		 public string codice_pa {get;set;}
		 public string preparazione {get;set;}
		 public string userid {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
