/*
 * Plain record of four strings, userid, permesso, contesto and valore, plus two DateTime stamps,
 * with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class user_permessi
    { 
		 public string userid {get;set;}
		 public string permesso {get;set;}
		 public string contesto {get;set;}
		 public string valore {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
