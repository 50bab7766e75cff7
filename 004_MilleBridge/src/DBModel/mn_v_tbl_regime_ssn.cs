/*
 * Plain record mixing strings, a non-nullable int and a nullable decimal, plus two DateTime
 * stamps.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_tbl_regime_ssn
    { 
		 public string id_regime_ssn {get;set;}
		 public string descrizione {get;set;}
		 public string des_estesa {get;set;}
		 public string record_attivo {get;set;}
		 public string regime {get;set;}
		 /// <summary>
		 /// Plain int, so an unset value reads 0 and cannot be told apart from a stored zero,
		 /// unlike quota_fissa, which can be null.
		 /// </summary>
		 public int percentuale_ticket {get;set;}
		 public string concedibile {get;set;}
		 public Nullable<decimal> quota_fissa {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
