/*
 * Record of two string ids, a non-nullable DateTime and a non-nullable decimal valore that
 * defaults to 0.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class storia_indicatori
    { 
		 public string id_indicatore {get;set;}
		 public string id_soggetto {get;set;}
		 public System.DateTime data_rilevazione {get;set;}
		 public decimal valore {get;set;}
	}
}
