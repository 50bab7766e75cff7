/*
 * Record of atc_cod, atc_des and cancellato strings plus a data_upd DateTime.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class tab_atc
    { 
		 public string atc_cod {get;set;}
		 public string atc_des {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public string cancellato {get;set;}
	}
}
