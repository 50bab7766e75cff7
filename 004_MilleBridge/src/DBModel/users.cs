/*
 * Wide settable record: mostly strings, one int, six non-nullable DateTime values and one nullable
 * one, with no constructor, validation or methods.
 */
using System;
using log4net;
using Elvetia ;

namespace MilleBridge.DBModel
{ 
    public class users
    { 
		 /// <summary>
		 /// datalog, datapass, data_upd, time_last, time_accesso and time_sincro cannot be null, so
		 /// an unassigned one holds DateTime.MinValue; code must not read that as a real time.
		 /// </summary>
		 public System.DateTime datalog {get;set;}
		 public System.DateTime datapass {get;set;}
		 public string nomepass {get;set;}
		 public string nomeuser {get;set;}
		 /// <summary>
		 /// nascita is Nullable&lt;DateTime&gt;, the only optional date here; check HasValue first.
		 /// </summary>
		 public Nullable<System.DateTime> nascita {get;set;}
		 public string comune_di_nascita {get;set;}
		 public string codice_comune_nasc {get;set;}
		 public string anno_laurea {get;set;}
		 public string flag {get;set;}
		 /// <summary>
		 /// oralog is a string, separate from the DateTime datalog; nothing here keeps them
		 /// consistent.
		 /// </summary>
		 public string oralog {get;set;}
		 public string parola {get;set;}
		 public string qualifica {get;set;}
		 public string userid {get;set;}
		 public string tipo_utente {get;set;}
		 public string abilitazione {get;set;}
		 public string codice_regionale {get;set;}
		 public string indirizzo {get;set;}
		 public string citta {get;set;}
		 public string cap {get;set;}
		 public string provincia {get;set;}
		 public string telefono {get;set;}
		 public string ut_tp {get;set;}
		 public string ut_bn {get;set;}
		 public string ut_ini {get;set;}
		 public string ut_cf {get;set;}
		 public string ut_pi {get;set;}
		 public string ut_usl {get;set;}
		 public System.DateTime data_upd {get;set;}
		 public System.DateTime time_last {get;set;}
		 public string accesso_pubblico {get;set;}
		 public string sono_ospite {get;set;}
		 public string email {get;set;}
		 public string level {get;set;}
		 public string rrs_attivazione {get;set;}
		 public string cognomeuser {get;set;}
		 public string macchina_id {get;set;}
		 public string mw_attivazione {get;set;}
		 /// <summary>
		 /// Plain int, so an unset durata_pwd reads 0, the same as a stored zero.
		 /// </summary>
		 public int durata_pwd {get;set;}
		 public string provvisoria_pwd {get;set;}
		 public System.DateTime time_accesso {get;set;}
		 public string civico {get;set;}
		 public string tel_cell {get;set;}
		 public System.DateTime time_sincro {get;set;}
		 public string id_sincro {get;set;}
		 public string distretto_usl {get;set;}
	}
}
