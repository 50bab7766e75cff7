/*
 * Plain settable record of seven properties; all are strings except time_rilascio, a DateTime that
 * reads DateTime.MinValue when never assigned.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class gettoni
    { 
		 public string gettone_id {get;set;}
		 public string origine {get;set;}
		 public string tipo {get;set;}
		 public string info_id {get;set;}
		 public string auto {get;set;}
		 public System.DateTime time_rilascio {get;set;}
		 public string ruolo {get;set;}
	}
}
