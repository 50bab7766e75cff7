/*
 * Flat data holder of string properties and two DateTime stamps, with no methods. After id_riga,
 * xml and completato, two groups of string properties follow, and nothing here parses, validates
 * or links them.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class import_anagrafica
    { 
		 public string id_riga {get;set;}
		 /// <summary>
		 /// Kept as raw text; this class does no XML parsing or schema check.
		 /// </summary>
		 public string xml {get;set;}
		 public string completato {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string id_titolare {get;set;}
		 public string identificativo {get;set;}
		 public string codsan {get;set;}
		 public string dscelta {get;set;}
		 public string drevoca {get;set;}
		 public string mrevoca {get;set;}
		 public string dmorte {get;set;}
		 public string cognome {get;set;}
		 public string nome {get;set;}
		 public string codfis {get;set;}
		 public string sesso {get;set;}
		 public string dnascita {get;set;}
		 public string codicemw {get;set;}
		 /// <summary>
		 /// The b_ group has the same twelve names as the unprefixed group above, in a different
		 /// order (b_dmorte comes last), and every one is a string; copying between groups must map
		 /// by name, not by position.
		 /// </summary>
		 public string b_identificativo {get;set;}
		 public string b_codsan {get;set;}
		 public string b_dscelta {get;set;}
		 public string b_drevoca {get;set;}
		 public string b_mrevoca {get;set;}
		 public string b_cognome {get;set;}
		 public string b_nome {get;set;}
		 public string b_codfis {get;set;}
		 public string b_sesso {get;set;}
		 public string b_dnascita {get;set;}
		 public string b_codicemw {get;set;}
		 public string b_dmorte {get;set;}
	}
}
