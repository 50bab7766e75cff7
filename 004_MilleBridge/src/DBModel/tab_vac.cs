/*
 * Settable record of strings, four Nullable<int> values and two DateTime stamps, with no
 * behaviour.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_vac
    { 
		 public string co_vaccino {get;set;}
		 public string co_tab_vac {get;set;}
		 public string vac_descr {get;set;}
		 public string vac_orig {get;set;}
		 /// <summary>
		 /// vac_rich, vac_mesi, vac_nasc and vac_help may be null, so null and 0 mean different
		 /// things.
		 /// </summary>
		 public Nullable<int> vac_rich {get;set;}
		 public Nullable<int> vac_mesi {get;set;}
		 public Nullable<int> vac_nasc {get;set;}
		 public string vac_049 {get;set;}
		 public Nullable<int> vac_help {get;set;}
		 public string vac_status {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
