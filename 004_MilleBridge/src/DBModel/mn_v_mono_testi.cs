/*
 * Plain record whose id_monografia is a non-nullable int, so it reads 0 when unset; the rest are
 * strings and DateTime stamps.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_mono_testi
    { 
		 public int id_monografia {get;set;}
		 public string id_sezione {get;set;}
		 public string testo_della_linea {get;set;}
		 public string tipo_movimento {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
