/*
 * Plain record of three strings and two DateTime stamps, with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_sede
    { 
		 public string co_tab_sed {get;set;}
		 public string sede_descr {get;set;}
		 public string sede_049 {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
