/*
 * Plain record of strings, five int counts and two DateTime stamps, with no logic.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class piano_vaccinazioni
    { 
		 public string id_piano {get;set;}
		 public string tipo_piano {get;set;}
		 public string id_vaccino {get;set;}
		 public string dose {get;set;}
		 /// <summary>
		 /// anni, mesi, settimane, gg_tolleranza and next_dopo_mesi are non-nullable ints, so an
		 /// unset value is 0, the same as a stored zero.
		 /// </summary>
		 public int anni {get;set;}
		 public int mesi {get;set;}
		 public int settimane {get;set;}
		 public int gg_tolleranza {get;set;}
		 public string nota {get;set;}
		 public string dose_next {get;set;}
		 public int next_dopo_mesi {get;set;}
		 public string userid {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
