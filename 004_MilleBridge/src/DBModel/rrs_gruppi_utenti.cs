/*
 * Pairs an int gruppo_id with a string utente_id; no logic.
 */
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class rrs_gruppi_utenti
    { 
		 public int gruppo_id {get;set;}
		 public string utente_id {get;set;}
	}
}
