/*
 * Two-string record holding codice and pa_medi, with no logic.
 */
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class save_temp_pazienti
    { 
		 public string codice {get;set;}
		 public string pa_medi {get;set;}
	}
}
