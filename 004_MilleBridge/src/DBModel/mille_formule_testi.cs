/*
 * Plain data holder of eight string properties and two DateTime stamps, with no methods.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mille_formule_testi
    { 
		 public string rowid {get;set;}
		 public string parentid {get;set;}
		 public string tipo {get;set;}
		 public string nome_campo {get;set;}
		 public string descr_campo {get;set;}
		 public string valore_iniziale {get;set;}
		 /// <summary>
		 /// Stored as raw text; nothing in this class evaluates or checks it.
		 /// </summary>
		 public string espressione {get;set;}
		 public string help_campo {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
