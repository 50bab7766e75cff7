/*
 * Plain record of eight strings and two DateTime stamps, with no constructor, validation or
 * methods.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class mn_v_tbl_note_prescrizione
    { 
		 public string id_nota_prescrizione {get;set;}
		 public string descrizione {get;set;}
		 public string record_attivo {get;set;}
		 public string testo_nota {get;set;}
		 public string chiedi_conferma {get;set;}
		 public string numeri_richiamo_legge {get;set;}
		 public string registro_usl {get;set;}
		 /// <summary>
		 /// Held as one string; this class does not split or parse it.
		 /// </summary>
		 public string lista_id {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
	}
}
