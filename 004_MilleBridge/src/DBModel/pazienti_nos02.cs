/*
 * Plain data holder with no data_open, data_upd, time_last, ora, userid or rowid. Its members from
 * codice_fiscale to cognome_sposata match pazienti by name and type. Those from pa_medi to
 * app_usl_distr match pazienti_nos021 in name, type and order, except that id_lock and time_lock
 * are absent. Same-named members can therefore be copied one to one from either class.
 */
using System;

namespace MilleBridge.DBModel
{
	
	public class pazienti_nos02
	{
		
	
		/// <summary>
		/// codice also appears, as a string, in pazienti and pazienti_nos021.
		/// </summary>
		public string codice { get; set; }
		
	
		public string codice_fiscale { get; set; }
		
	
		public string cognome { get; set; }
		
	
		public string comune_di_nascita { get; set; }
		
	
		public string codice_comune_nasc { get; set; }
		
	
		/// <summary>
		/// decesso and nascita are nullable, so a missing date stays null instead of becoming
		/// DateTime.MinValue.
		/// </summary>
		public DateTime? decesso { get; set; }
		
	
		public string external_code { get; set; }
		
	
		public DateTime? nascita { get; set; }
		
	
		public string nome { get; set; }
		
	
		public string ora_decesso { get; set; }
		
	
		public string provincia_nascita { get; set; }
		
	
		public string sesso { get; set; }
		
	
		public string titolo { get; set; }
		
	
		public string pa_cmorte { get; set; }
		
	
		public string pa_codmor { get; set; }
		
	
		public string pa_convenzione { get; set; }
		
	
		public string pa_religio { get; set; }
		
	
		public string pa_cod_lingua { get; set; }
		
	
		public string prv_autorizz { get; set; }
		
	
		public string prv_nota { get; set; }
		
	
		public string cognome_sposata { get; set; }
		
	
		/// <summary>
		/// pa_medi begins the run of members shared with pazienti_nos021, which continues to
		/// app_usl_distr.
		/// </summary>
		public string pa_medi { get; set; }
		
	
		public string pa_ind { get; set; }
		
	
		public string pa_cit { get; set; }
		
	
		public string pa_cit_codice { get; set; }
		
	
		public string pa_cap { get; set; }
		
	
		public string pa_pro { get; set; }
		
	
		public string pa_tel { get; set; }
		
	
		public string pa_istr { get; set; }
		
	
		public string pa_usl { get; set; }
		
	
		public string pa_uslcode { get; set; }
		
	
		public string pa_invciv { get; set; }
		
	
		public string pa_invgue { get; set; }
		
	
		public string pa_invlav { get; set; }
		
	
		public string pa_sermil { get; set; }
		
	
		public string pa_ini { get; set; }
		
	
		public string pa_flash { get; set; }
		
	
		public string pa_sciv { get; set; }
		
	
		/// <summary>
		/// pa_dscelta and pa_drevoca are the only other nullable DateTime members; every remaining
		/// member is a string.
		/// </summary>
		public DateTime? pa_dscelta { get; set; }
		
	
		public DateTime? pa_drevoca { get; set; }
		
	
		public string cod_fam { get; set; }
		
	
		public string comu_resid { get; set; }
		
	
		public string resid_codice { get; set; }
		
	
		public string resid_cap { get; set; }
		
	
		public string resid_indi { get; set; }
		
	
		public string refer_1_nome_cogn { get; set; }
		
	
		public string refer_1_indirizzo { get; set; }
		
	
		public string refer_1_telefono { get; set; }
		
	
		public string email { get; set; }
		
	
		public string resid_pro { get; set; }
		
	
		public string resid_civico { get; set; }
		
	
		public string domi_civico { get; set; }
		
	
		public string tel_cell { get; set; }
		
	
		public string motivo_revoca { get; set; }
		
	
		public string revoca_o_sosp { get; set; }
		
	
		public string pa_usl_pro { get; set; }
		
	
		public string pa_usl_distr { get; set; }
		
	
		public string app_usl { get; set; }
		
	
		public string app_usl_pro { get; set; }
		
	
		public string app_usl_distr { get; set; }
	}
}
