/*
 * Plain settable record of six string properties and two DateTime stamps, with no constructor or
 * validation.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mot_ese
    { 
		 public string rowid {get;set;}
		 public string cod_ese {get;set;}
		 public string motese {get;set;}
		 public string sigla_si {get;set;}
		 public string mo_049 {get;set;}
		 public string decr_min {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
