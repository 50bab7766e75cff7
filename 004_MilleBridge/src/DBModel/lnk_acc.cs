/*
 * Settable record holding gru_code and acc_code strings, an int lnk_ripe that reads 0 when unset,
 * two DateTime stamps and two more strings.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class lnk_acc
    { 
		 public string rowid {get;set;}
		 public string gru_code {get;set;}
		 public string acc_code {get;set;}
		 public int lnk_ripe {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string defa_abilitato {get;set;}
		 public string commento {get;set;}
	}
}
