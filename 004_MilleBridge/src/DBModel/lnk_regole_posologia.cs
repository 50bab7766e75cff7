/*
 * Five-property record holding id_regola and co_codifa strings, a userid and two DateTime stamps,
 * with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class lnk_regole_posologia
    { 
		 public string id_regola {get;set;}
		 public string co_codifa {get;set;}
		 public string userid {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
