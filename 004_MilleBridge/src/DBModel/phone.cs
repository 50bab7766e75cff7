/*
 * Settable record of nineteen strings and two DateTime stamps, with no logic or validation.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class phone
    { 
		 public string rowid {get;set;}
		 public string fname {get;set;}
		 public string lname {get;set;}
		 /// <summary>
		 /// phone_no, phone_2, fax and mobile are plain strings, so no number format is checked or
		 /// normalised here.
		 /// </summary>
		 public string phone_no {get;set;}
		 public string phone_2 {get;set;}
		 public string fax {get;set;}
		 public string mobile {get;set;}
		 public string company {get;set;}
		 public string address {get;set;}
		 public string city {get;set;}
		 public string state {get;set;}
		 public string zip {get;set;}
		 /// <summary>
		 /// longdist is a string, not a bool; whatever text is assigned is kept as-is.
		 /// </summary>
		 public string longdist {get;set;}
		 public string utente {get;set;}
		 public string contatti {get;set;}
		 public string note {get;set;}
		 public string tipo {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string userid {get;set;}
		 public string email {get;set;}
	}
}
