/*
 * Pairs a parola string with an int occorrenze that defaults to 0.
 */
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class parole
    { 
		 public string parola {get;set;}
		 public int occorrenze {get;set;}
	}
}
