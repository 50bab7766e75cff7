/*
 * Plain data holder with public get/set properties, strings and DateTime stamps, and no behaviour.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class gru_acc
    { 
		 public string co_gru_acc {get;set;}
		 public string gru_descr {get;set;}
		 public string gru_049 {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string conferma {get;set;}
		 public string commento {get;set;}
		 /// <summary>
		 /// Nullable&lt;int&gt;, so null can stand for no value, distinct from 0.
		 /// </summary>
		 public Nullable<int> biblioteca {get;set;}
	}
}
