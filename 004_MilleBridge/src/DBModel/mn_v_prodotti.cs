/*
 * Wide settable record of mostly string properties with no behaviour; optional values use Nullable
 * types, while data_upd and time_last do not.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_prodotti
    { 
		 public string codice_prodotto {get;set;}
		 public string descrizione {get;set;}
		 public string descr_alter {get;set;}
		 /// <summary>
		 /// gruppo_ter, cod_mono and co_iva are Nullable&lt;int&gt;: null means no value, so check
		 /// HasValue before using .Value, which throws InvalidOperationException on null.
		 /// </summary>
		 public Nullable<int> gruppo_ter {get;set;}
		 public string codice_atc {get;set;}
		 public string co_attivo {get;set;}
		 public string tipo_prodotto {get;set;}
		 public Nullable<int> cod_mono {get;set;}
		 public Nullable<int> co_iva {get;set;}
		 public string ditta {get;set;}
		 public string um {get;set;}
		 public string caratteris {get;set;}
		 public string forma {get;set;}
		 public string contenitore {get;set;}
		 public string stupef {get;set;}
		 public string temperatura {get;set;}
		 public string obblig {get;set;}
		 /// <summary>
		 /// prima_reg, data_inizio_commer and data_fine_commer are nullable DateTime and can be
		 /// absent, unlike data_upd and time_last, which default to DateTime.MinValue.
		 /// </summary>
		 public Nullable<System.DateTime> prima_reg {get;set;}
		 public string composizione {get;set;}
		 public Nullable<System.DateTime> data_inizio_commer {get;set;}
		 public Nullable<System.DateTime> data_fine_commer {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public string record_attivo {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
