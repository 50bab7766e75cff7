/*
 * Pairs an int gruppo_id, defaulting to 0, with a nome string.
 */
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class rrs_gruppi
    { 
		 public int gruppo_id {get;set;}
		 public string nome {get;set;}
	}
}
