/*
 * Four-string record with no logic; every property is null until set.
 */
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class notessn
    { 
		 public string id {get;set;}
		 public string descr {get;set;}
		 public string conferma {get;set;}
		 public string num_orig {get;set;}
	}
}
