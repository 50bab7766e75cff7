/*
 * Plain record of four po_ strings and two DateTime stamps, with no constructor or validation.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class posol
    { 
		 public string po_rowid {get;set;}
		 public string po_code {get;set;}
		 public string po_descr {get;set;}
		 public string po_049 {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
