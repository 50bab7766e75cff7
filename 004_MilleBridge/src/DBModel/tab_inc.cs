/*
 * Plain record of strings, an int compenso and a decimal euro; both numbers are non-nullable and
 * read 0 when unset.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_inc
    { 
		 public string rowid {get;set;}
		 public string tipo {get;set;}
		 public string descriz {get;set;}
		 public int compenso {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public decimal euro {get;set;}
		 public string pediatri {get;set;}
		 public string regione {get;set;}
	}
}
