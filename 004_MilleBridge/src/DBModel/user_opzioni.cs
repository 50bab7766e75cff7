/*
 * Record storing an opzione and its valore as strings alongside a userid, plus two DateTime
 * stamps.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class user_opzioni
    { 
		 public string userid {get;set;}
		 public string opzione {get;set;}
		 public string valore {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
