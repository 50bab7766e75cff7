/*
 * Settable record of three strings, two DateTime stamps and an int punteggio that defaults to 0.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class protocolli
    { 
		 public string codice {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string protocollo {get;set;}
		 public int punteggio {get;set;}
		 public string rec_attivo {get;set;}
	}
}
