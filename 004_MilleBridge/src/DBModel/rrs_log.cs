/*
 * Plain settable record of twelve properties, strings, three ints and DateTime values, with no
 * behaviour.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class rrs_log
    { 
		 public string conn_id {get;set;}
		 public string riga_id {get;set;}
		 /// <summary>
		 /// role, role_dest and tipo_log are plain ints; no enum restricts their range.
		 /// </summary>
		 public int role {get;set;}
		 public int role_dest {get;set;}
		 public int tipo_log {get;set;}
		 public string p_indiri {get;set;}
		 public string p_machine {get;set;}
		 public string paz_id {get;set;}
		 public string cargo {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime utente_id {get;set;}
		 public string protocollo {get;set;}
	}
}
