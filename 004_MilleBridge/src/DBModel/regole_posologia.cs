/*
 * Plain record of nine strings, three ints and two DateTime stamps, with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class regole_posologia
    { 
		 public string id_regola {get;set;}
		 public string tipo {get;set;}
		 public string modo_calcolo {get;set;}
		 public string u_misura {get;set;}
		 /// <summary>
		 /// per_kg, somm_die and durata are non-nullable ints, so unset reads as 0; nothing here
		 /// computes with them.
		 /// </summary>
		 public int per_kg {get;set;}
		 public int somm_die {get;set;}
		 public int durata {get;set;}
		 public string tipo_durata {get;set;}
		 public string unita_per_somm {get;set;}
		 public string pasti {get;set;}
		 public string testo_fisso {get;set;}
		 public string userid {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
