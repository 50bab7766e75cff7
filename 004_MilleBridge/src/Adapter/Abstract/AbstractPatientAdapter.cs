using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;

namespace MilleBridge.Adapter.Abstract
{
	/// <summary>
	/// Base adapter that maps patient rows (pazienti joined with nos_002) to
	/// IPazienteBase/IPaziente objects and back, and enriches loaded patients from cart_profilo,
	/// cart_virtual, cart_paz_ese, autorizzazioni and users. The three lookup caches are instance
	/// state, so one instance must not run ProcessPatientList from several threads at once.
	/// </summary>
	public abstract class AbstractPatientAdapter : AbstractAdapter
	{
		/// <summary>
		/// Cache of ISTAT code to cadastral code, kept only for the length of one
		/// ProcessPatientList call.
		/// </summary>
		private Dictionary<string, string> dizCatastali;

		/// <summary>
		/// Cache of province to region code, reset at the start and cleared at the end of each
		/// ProcessPatientList call.
		/// </summary>
		private Dictionary<string, string> dizProvince;

		/// <summary>
		/// Filled by GetComune but never read from, so every municipality lookup still goes to
		/// AddressUtils.
		/// </summary>
		private Dictionary<string, ICity> dizComuni;

		private static ILog logger = LogManager.GetLogger(typeof(AbstractPatientAdapter));

		public AbstractPatientAdapter(DBConnectionParams BackEnd)
			: base(BackEnd)
		{
			dizCatastali = new Dictionary<string, string>();
			dizProvince = new Dictionary<string, string>();
			dizComuni = new Dictionary<string, ICity>();
		}

		/// <summary>
		/// Returns null for a blank ISTAT code without querying. A null result from AddressUtils is
		/// cached too, so a code that is not found is looked up only once per batch.
		/// </summary>
		private string GetCodiceCatastale(string istat, MilleDbStorage storage)
		{
			if (string.IsNullOrWhiteSpace(istat))
			{
				return null;
			}
			if (dizCatastali.ContainsKey(istat))
			{
				return dizCatastali[istat];
			}
			string codiceCatastale = AddressUtils.GetCodiceCatastale(istat, storage);
			// The second ContainsKey guards Add, which would throw on a duplicate key.
			if (!dizCatastali.ContainsKey(istat))
			{
				dizCatastali.Add(istat, codiceCatastale);
			}
			return codiceCatastale;
		}

		/// <summary>
		/// Same caching pattern as GetCodiceCatastale, keyed by province. A null region is cached
		/// as well.
		/// </summary>
		private string GetCodiceRegione(string provincia, MilleDbStorage storage)
		{
			if (string.IsNullOrWhiteSpace(provincia))
			{
				return null;
			}
			if (dizProvince.ContainsKey(provincia))
			{
				return dizProvince[provincia];
			}
			string codiceRegione = AddressUtils.GetCodiceRegione(provincia, storage);
			if (!dizProvince.ContainsKey(provincia))
			{
				dizProvince.Add(provincia, codiceRegione);
			}
			return codiceRegione;
		}

		/// <summary>
		/// Returns null when the ISTAT code is blank, even if a municipality name is given. Callers
		/// enter here when either the code or the name is present, so a name-only address ends up
		/// with no Comune.
		/// </summary>
		private ICity GetComune(string codiceIstat, string nomeComune, MilleDbStorage storage)
		{
			if (string.IsNullOrWhiteSpace(codiceIstat))
			{
				return null;
			}
			// Always calls AddressUtils. The dictionary below is written but never used to skip
			// this call.
			ICity result = AddressUtils.GetComune(codiceIstat, nomeComune, storage);
			if (!dizComuni.ContainsKey(codiceIstat))
			{
				dizComuni.Add(codiceIstat, result);
			}
			return result;
		}

		/// <summary>
		/// Builds one T per row. T must have a public parameterless constructor and implement
		/// IPazienteBase, otherwise the "as" cast yields null and the first assignment throws.
		/// Caches are recreated here so that lookups from an earlier batch are not reused.
		/// </summary>
		protected List<IPazienteBase> ProcessPatientList<T>(List<pazienti_nos02> data, MilleDbStorage storage)
		{
			List<IPazienteBase> list = new List<IPazienteBase>();
			dizCatastali = new Dictionary<string, string>();
			dizProvince = new Dictionary<string, string>();
			dizComuni = new Dictionary<string, ICity>();
			foreach (pazienti_nos02 datum in data)
			{
				// Appartenenza and Assistenza are written below without a null check, so T's
				// constructor must create them.
				object obj = Activator.CreateInstance<T>();
				IPazienteBase pazienteBase = obj as IPazienteBase;
				pazienteBase.Cognome = datum.cognome;
				pazienteBase.Nome = datum.nome;
				// Runs after Cognome and Nome are set because the error message built for an
				// invalid code includes the name.
				ConvetCodeToHex(pazienteBase, datum.codice);
				// Any value other than "M", including null, maps to Femmina.
				pazienteBase.Sesso = ((datum.sesso == "M") ? Sesso.Maschio : Sesso.Femmina);
				pazienteBase.CodiceFiscale = datum.codice_fiscale;
				pazienteBase.DataNascita = datum.nascita;
				pazienteBase.ComuneNascita = datum.comune_di_nascita;
				pazienteBase.ProvinciaNascita = datum.provincia_nascita;
				pazienteBase.CodiceComuneNascita = datum.codice_comune_nasc;
				if (!string.IsNullOrWhiteSpace(pazienteBase.CodiceComuneNascita))
				{
					pazienteBase.CodiceCatastaleComuneNascita = GetCodiceCatastale(pazienteBase.CodiceComuneNascita, storage);
				}
				// A residence Indirizzo is always attached, even when every residence column is
				// empty.
				IAddress address = new Indirizzo();
				if (!string.IsNullOrWhiteSpace(datum.resid_codice) || !string.IsNullOrWhiteSpace(datum.comu_resid))
				{
					address.Comune = (Comune)GetComune(datum.resid_codice, datum.comu_resid, storage);
				}
				address.Provincia = datum.resid_pro;
				address.Cap = datum.resid_cap;
				AddressUtils.setCivicAndAddress(address, datum.resid_civico, datum.resid_indi);
				pazienteBase.Residenza = address;
				IAddress address2 = new Indirizzo();
				address2.Cap = datum.pa_cap;
				if (!string.IsNullOrWhiteSpace(datum.pa_cit_codice) || !string.IsNullOrWhiteSpace(datum.pa_cit))
				{
					address2.Comune = (Comune)GetComune(datum.pa_cit_codice, datum.pa_cit, storage);
				}
				AddressUtils.setCivicAndAddress(address2, datum.domi_civico, datum.pa_ind);
				address2.Provincia = datum.pa_pro;
				pazienteBase.Domicilio = address2;
				// ASL codes are padded to three digits, e.g. "12" becomes "012"; the region code
				// is resolved only when the province is non-blank.
				pazienteBase.Appartenenza.Codice = NormalizeASLCode(datum.app_usl);
				pazienteBase.Appartenenza.Provincia = datum.app_usl_pro;
				if (!string.IsNullOrWhiteSpace(pazienteBase.Appartenenza.Provincia))
				{
					pazienteBase.Appartenenza.CodiceRegione = GetCodiceRegione(pazienteBase.Appartenenza.Provincia, storage);
				}
				pazienteBase.Appartenenza.Distretto = datum.app_usl_distr;
				pazienteBase.Assistenza.Codice = NormalizeASLCode(datum.pa_usl);
				pazienteBase.Assistenza.Provincia = datum.pa_usl_pro;
				if (!string.IsNullOrWhiteSpace(pazienteBase.Assistenza.Provincia))
				{
					pazienteBase.Assistenza.CodiceRegione = GetCodiceRegione(pazienteBase.Assistenza.Provincia, storage);
				}
				pazienteBase.Assistenza.Distretto = datum.pa_usl_distr;
				pazienteBase.Email = datum.email;
				pazienteBase.Cellulare = datum.tel_cell;
				pazienteBase.Telefono = datum.pa_tel;
				pazienteBase.Lingua = ChooseLanguage(datum.pa_cod_lingua);
				pazienteBase.MmgDataScelta = datum.pa_dscelta;
				pazienteBase.MmgDataRevoca = datum.pa_drevoca;
				pazienteBase.CodiceSanitario = datum.pa_uslcode;
				pazienteBase.TipoConvenzione = Utils.ConvertConvenzione(datum.pa_convenzione);
				pazienteBase.StatoRevoca = Utils.ConvertStatoRevoca(datum.motivo_revoca);
				pazienteBase.Titolo = datum.titolo;
				pazienteBase.Istruzione = datum.pa_istr;
				pazienteBase.StatoCivile = datum.pa_sciv;
				// Decesso stays null for living patients. Code that reads it must handle null.
				if (datum.decesso.HasValue)
				{
					pazienteBase.Decesso = new Morte();
					pazienteBase.Decesso.CodiceCausa = datum.pa_codmor;
					pazienteBase.Decesso.Data = datum.decesso.Value;
					pazienteBase.Decesso.Descrizione = datum.pa_cmorte;
				}
				list.Add(pazienteBase);
			}
			// Clearing releases the lookups so that the next batch starts with fresh values.
			dizCatastali.Clear();
			dizProvince.Clear();
			dizComuni.Clear();
			return list;
		}

		/// <summary>
		/// Only "DE" maps to Tedesco. Null, empty, "IT" and any unknown code, including lower-case
		/// "de", fall back to Italiano.
		/// </summary>
		private Lingua ChooseLanguage(string lingua)
		{
			if (string.IsNullOrEmpty(lingua))
			{
				return Lingua.Italiano;
			}
			if ("DE".Equals(lingua))
			{
				return Lingua.Tedesco;
			}
			if ("IT".Equals(lingua))
			{
				return Lingua.Italiano;
			}
			return Lingua.Italiano;
		}

		/// <summary>
		/// A valid id is exactly 22 characters. Any other length leaves IdMw unset and stores an
		/// access-rights message on the patient instead. A null codice throws here.
		/// </summary>
		private void ConvetCodeToHex(IPazienteBase paziente, string codice)
		{
			if (codice.Length == 22)
			{
				paziente.IdMw = new IdMwPatient(codice);
			}
			else
			{
				paziente.ErrorMessage = "Attenzione\nL'operazione richiesta non è consentita.\nL'utente non ha sufficienti diritti perché\n non è collaboratore/sostituto del Medico di MMG di " + paziente.Cognome + " " + paziente.Nome;
			}
		}

		/// <summary>
		/// Left-pads with zeros and keeps the last three characters. "7" becomes "007" and "1234"
		/// becomes "234", so longer codes are truncated from the left. Null or empty gives
		/// string.Empty, not null.
		/// </summary>
		private string NormalizeASLCode(string aslCode)
		{
			if (string.IsNullOrEmpty(aslCode))
			{
				return string.Empty;
			}
			aslCode = "000" + aslCode;
			return aslCode.Substring(aslCode.Length - 3);
		}

		/// <summary>
		/// Removes null and empty entries in place. Throws when the list is null, or when it is
		/// empty after removal, so callers always get at least one non-empty fiscal code.
		/// </summary>
		protected void CleanList(List<string> cfLst)
		{
			if (cfLst == null)
			{
				throw new Exception("Bad Parameter: cfLst");
			}
			if (cfLst.Count > 0)
			{
				cfLst.RemoveAll(item => string.IsNullOrEmpty(item));
			}
			if (cfLst.Count == 0)
			{
				throw new Exception("Bad Parameter: cfLst empty");
			}
		}

		/// <summary>
		/// Every non-null, non-empty argument adds one criterion, and all of them are ANDed. An
		/// empty list is treated like null and does not filter. With no arguments at all the query
		/// has no WHERE clause and loads every patient. maxresult -1 means no LIMIT, and 0 gives
		/// LIMIT 0 with an empty result.
		/// </summary>
		protected List<pazienti_nos02> getFilter(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<string> extCodeLst = null, Convenzione? soloConvenzione = null, DateTime? inseritiDopo = null)
		{
			List<ICriterion> list = new List<ICriterion>();
			if (cfLst != null)
			{
				List<object> list2 = new List<object>();
				foreach (string item in cfLst)
				{
					list2.Add(item);
				}
				if (list2.Count > 0)
				{
					list.Add(Restrictions.In("codice_fiscale", DbType.String, list2));
				}
			}
			if (userId != null)
			{
				List<object> list3 = new List<object>();
				foreach (string item2 in userId)
				{
					list3.Add(item2);
				}
				if (list3.Count > 0)
				{
					list.Add(Restrictions.In("pa_medi", DbType.String, list3));
				}
			}
			if (idLst != null)
			{
				List<object> list4 = new List<object>();
				foreach (string item3 in idLst)
				{
					list4.Add(item3);
				}
				if (list4.Count > 0)
				{
					list.Add(Restrictions.In("codice", DbType.String, list4));
				}
			}
			if (!string.IsNullOrEmpty(name))
			{
				// Prefix match, case-insensitive. A "%" or "_" inside name is not escaped and acts
				// as a wildcard.
				list.Add(Restrictions.ILike("nome", name + "%"));
			}
			if (!string.IsNullOrEmpty(surname))
			{
				list.Add(Restrictions.ILike("cognome", surname + "%"));
			}
			if (nonRevocatiAllaData.HasValue)
			{
				// Kept when there is no revocation date, or when it falls strictly after the given
				// date. Revoked on the same day counts as revoked.
				ICriterion item4 = Restrictions.Or(Restrictions.IsNull("pa_drevoca"), Restrictions.Gt("pa_drevoca", DbType.Date, nonRevocatiAllaData.Value));
				list.Add(item4);
			}
			if (nonDecedutiAllaData.HasValue)
			{
				// Same rule for the date of death: null or strictly later than the given date.
				ICriterion item5 = Restrictions.Or(Restrictions.IsNull("decesso"), Restrictions.Gt("decesso", DbType.Date, nonDecedutiAllaData.Value));
				list.Add(item5);
			}
			if (extCodeLst != null)
			{
				List<object> list5 = new List<object>();
				foreach (string item6 in extCodeLst)
				{
					list5.Add(item6);
				}
				if (list5.Count > 0)
				{
					list.Add(Restrictions.In("external_code", DbType.String, list5));
				}
			}
			if (soloConvenzione.HasValue)
			{
				// A Convenzione that converts to a blank string adds no filter, so every
				// convention matches.
				string text = Utils.ConvertConvenzione(soloConvenzione);
				if (!string.IsNullOrWhiteSpace(text))
				{
					list.Add(Restrictions.Eq("pa_convenzione", DbType.String, text));
				}
			}
			if (inseritiDopo.HasValue)
			{
				// Qualified with the table name because data_open exists in both joined tables and
				// would otherwise be ambiguous.
				list.Add(Restrictions.Gt("pazienti.data_open", DbType.DateTime, inseritiDopo.Value));
			}
			ICriterion filterCriterion = null;
			if (list.Count != 0)
			{
				if (list.Count > 1)
				{
					filterCriterion = Restrictions.And(list.ToArray());
				}
				else
				{
					filterCriterion = list[0];
				}
			}
			string coda = null;
			if (maxresult >= 0)
			{
				// maxresult is an int and is concatenated directly into the SQL tail.
				coda = " LIMIT " + maxresult + " ";
			}
			string sQLBase = "select * from pazienti join nos_002 using(codice) ";
			return Storage.LoadData<pazienti_nos02>(sQLBase, filterCriterion, coda);
		}

		/// <summary>
		/// Deletes the pazienti row. Only when that removed something does it also delete gettoni
		/// by info_id and delstory rows by codice. Returns true only when the pazienti row was
		/// deleted. A blank id returns false with no database access.
		/// </summary>
		protected bool deletePatient(string pazId, bool deleteFamiglia, bool insertInDelStory, string idMedico)
		{
			bool result = false;
			if (string.IsNullOrEmpty(pazId))
			{
				return false;
			}
			delstory delstory = null;
			if (insertInDelStory)
			{
				delstory = new delstory();
				delstory.codice = pazId;
				delstory.data_upd = DateTime.Now;
				delstory.ds_id = GetDelStoryUniqueId();
				delstory.tabella = "pazienti";
				delstory.time_last = delstory.data_upd;
				delstory.userid = idMedico;
			}
			string famiglia = null;
			// The family code must be read before the patient row is deleted, because afterwards
			// the join can no longer find it.
			if (deleteFamiglia)
			{
				List<string> idLst = new List<string>
				{
					pazId
				};
				List<pazienti_nos02> filter = getFilter(null, null, idLst, null, null, null, null, -1, null, null, null);
				if (filter.Count == 1)
				{
					famiglia = filter[0].cod_fam;
				}
			}
			ICriterion filterCriterion = Restrictions.Eq("codice", DbType.String, pazId);
			// The delstory record is handed to DeleteData, which presumably records the deletion;
			// later in this method, delstory rows with the same codice are deleted.
			int num = Storage.DeleteData<pazienti>(filterCriterion, delstory);
			if (num > 0)
			{
				result = true;
				filterCriterion = Restrictions.Eq("info_id", DbType.String, pazId);
				num = Storage.DeleteData<gettoni>(filterCriterion);
				filterCriterion = Restrictions.Eq("codice", DbType.String, pazId);
				num = Storage.DeleteData<delstory>(filterCriterion);
			}
			// num holds the result of the last delete that ran, so the family is removed whenever
			// a code was found. This also happens when the patient row itself was not there.
			if (num >= 0 && !string.IsNullOrEmpty(famiglia))
			{
				Storage.DeleteFamiglia(famiglia, true, null);
			}
			return result;
		}

		/// <summary>
		/// Builds the nos_002 row, with contact, address, ASL and referent data, for a new insert.
		/// data_open, data_upd and time_last share one timestamp. Any exception is logged and
		/// turned into a null return, which callers must check.
		/// </summary>
		protected nos_002 ConvertToNos002(IPaziente paziente)
		{
			try
			{
				nos_002 nos_ = new nos_002();
				nos_.codice = paziente.IdMw.IdStr;
				DateTime now = DateTime.Now;
				nos_.data_upd = now;
				nos_.time_last = now;
				nos_.data_open = now;
				nos_.rowid = MilleBridgeUtility.getUid6();
				nos_.ora = nos_.data_open.ToString("HH:mm");
				// The doctor comes from IDTitolare, or else from PazienteMW.Medico. If there is
				// neither, pa_medi and userid stay null.
				if (paziente.IDTitolare != null)
				{
					nos_.pa_medi = paziente.IDTitolare.IdStr;
					nos_.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null)
					{
						nos_.pa_medi = pazienteMW.Medico.IdMw.IdStr;
						nos_.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				if (paziente.FamigliaPaziente != null && paziente.FamigliaPaziente.Id != null)
				{
					nos_.cod_fam = paziente.FamigliaPaziente.Id;
				}
				if (paziente.Residenza != null)
				{
					if (paziente.Residenza.Comune != null)
					{
						nos_.comu_resid = paziente.Residenza.Comune.Nome;
						nos_.resid_codice = paziente.Residenza.Comune.CodiceIstat;
					}
					nos_.resid_cap = paziente.Residenza.Cap;
					nos_.resid_indi = paziente.Residenza.Via;
					nos_.resid_pro = paziente.Residenza.Provincia;
					// When no province is given, the municipality's province is used instead.
					if (string.IsNullOrEmpty(nos_.resid_pro) && paziente.Residenza.Comune != null)
					{
						nos_.resid_pro = paziente.Residenza.Comune.Provincia;
					}
					nos_.resid_civico = paziente.Residenza.Numero;
				}
				if (paziente.Domicilio != null)
				{
					if (paziente.Domicilio.Comune != null)
					{
						nos_.pa_cit = paziente.Domicilio.Comune.Nome;
						nos_.pa_cit_codice = paziente.Domicilio.Comune.CodiceIstat;
					}
					nos_.pa_ind = paziente.Domicilio.Via;
					nos_.pa_cap = paziente.Domicilio.Cap;
					nos_.pa_pro = paziente.Domicilio.Provincia;
					if (string.IsNullOrEmpty(nos_.pa_pro) && paziente.Domicilio.Comune != null)
					{
						nos_.pa_pro = paziente.Domicilio.Comune.Provincia;
					}
					nos_.domi_civico = paziente.Domicilio.Numero;
				}
				nos_.pa_tel = paziente.Telefono;
				nos_.pa_istr = paziente.Istruzione;
				nos_.pa_uslcode = paziente.CodiceSanitario;
				nos_.pa_sermil = paziente.ServizioMilitare;
				nos_.pa_ini = paziente.Avvertenza;
				nos_.pa_flash = paziente.Flash;
				nos_.pa_sciv = paziente.StatoCivile;
				nos_.pa_dscelta = paziente.MmgDataScelta;
				nos_.pa_drevoca = paziente.MmgDataRevoca;
				if (paziente.Referente != null)
				{
					// Name and surname are joined in that order with one space. A missing part
					// leaves a leading or trailing space.
					nos_.refer_1_nome_cogn = paziente.Referente.Nome + " " + paziente.Referente.Cognome;
					if (paziente.Referente.Residenza != null)
					{
						nos_.refer_1_indirizzo = paziente.Referente.Residenza.Via;
					}
					nos_.refer_1_telefono = paziente.Referente.Telefono;
				}
				nos_.email = paziente.Email;
				nos_.tel_cell = paziente.Cellulare;
				nos_.motivo_revoca = Utils.ConvertStatoRevoca(paziente.StatoRevoca);
				if (paziente.Assistenza != null)
				{
					// ASL codes are written exactly as given. Normalization to three digits
					// happens only when reading.
					nos_.pa_usl = paziente.Assistenza.Codice;
					nos_.pa_usl_pro = paziente.Assistenza.Provincia;
					nos_.pa_usl_distr = paziente.Assistenza.Distretto;
				}
				if (paziente.Appartenenza != null)
				{
					nos_.app_usl = paziente.Appartenenza.Codice;
					nos_.app_usl_pro = paziente.Appartenenza.Provincia;
					nos_.app_usl_distr = paziente.Appartenenza.Distretto;
				}
				return nos_;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the pazienti row. Exceptions are logged and null is returned. GetIPazienteDbModel
		/// then throws, because this row is required.
		/// </summary>
		protected pazienti ConvertToPazienti(IPaziente paziente)
		{
			try
			{
				pazienti pazienti = new pazienti();
				pazienti.codice = paziente.IdMw.IdStr;
				DateTime now = DateTime.Now;
				pazienti.data_upd = now;
				pazienti.time_last = now;
				pazienti.data_open = now;
				if (paziente.IDTitolare != null)
				{
					pazienti.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null)
					{
						pazienti.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW2 = paziente as PazienteMW;
					pazienti.external_code = pazienteMW2.IdEsterno;
				}
				pazienti.codice_fiscale = paziente.CodiceFiscale;
				pazienti.cognome = paziente.Cognome;
				pazienti.comune_di_nascita = paziente.ComuneNascita;
				pazienti.codice_comune_nasc = paziente.CodiceComuneNascita;
				if (paziente.Decesso != null)
				{
					pazienti.decesso = paziente.Decesso.Data;
				}
				pazienti.nascita = paziente.DataNascita;
				pazienti.nome = paziente.Nome;
				if (paziente.Decesso != null)
				{
					pazienti.ora_decesso = paziente.Decesso.Data.ToString("HH:mm");
				}
				pazienti.provincia_nascita = paziente.ProvinciaNascita;
				// Anything that is not Maschio is written as "F".
				pazienti.sesso = ((paziente.Sesso != Sesso.Maschio) ? "F" : "M");
				pazienti.titolo = paziente.Titolo;
				if (paziente.Decesso != null)
				{
					pazienti.pa_cmorte = paziente.Decesso.Descrizione;
					pazienti.pa_codmor = paziente.Decesso.CodiceCausa;
				}
				pazienti.pa_convenzione = Utils.ConvertConvenzione(paziente.TipoConvenzione);
				// Any language other than Tedesco is written as "IT".
				pazienti.pa_cod_lingua = ((paziente.Lingua != Lingua.Tedesco) ? "IT" : "DE");
				// LivelloStd leaves prv_autorizz empty. An unknown level also leaves it null.
				if (paziente.LivelloPrivacy == LivelloPrivacy.LivelloStd)
				{
					pazienti.prv_autorizz = null;
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello1)
				{
					pazienti.prv_autorizz = "1";
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello2)
				{
					pazienti.prv_autorizz = "2";
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello3)
				{
					pazienti.prv_autorizz = "3";
				}
				pazienti.prv_nota = paziente.NotaPrivacy;
				return pazienti;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// For a non-standard privacy level, writes three rows ("titolare", "collaboratori",
		/// "esterni") with exactly one activated, e.g. Livello2 gives 0,1,0. A SOLE level adds a
		/// "SOLE_mmg_1" row. Returns null when neither applies, and also when an exception is
		/// thrown before the list is created.
		/// </summary>
		protected List<autorizzazioni> ConvertToAutorizzazioni(IPaziente paziente)
		{
			List<autorizzazioni> list = null;
			try
			{
				if (paziente.LivelloPrivacy != LivelloPrivacy.LivelloStd)
				{
					list = new List<autorizzazioni>();
					autorizzazioni item = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "titolare"
					};
					item.data_upd = item.data_open;
					item.time_last = item.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello1)
					{
						item.attivata = "1";
					}
					else
					{
						item.attivata = "0";
					}
					DateTime? dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						// Age in whole years comes from adding the elapsed span to 1/1/0001.
						// Someone born 17 years and 364 days ago gives Year 18, so 17, which makes
						// them a minor. Leap days can move the boundary by a day. Without a birth
						// date the person counts as an adult ("0").
						TimeSpan timeSpan = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + timeSpan).Year - 1 < 18)
						{
							item.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(item.minorenne))
					{
						item.minorenne = "0";
					}
					list.Add(item);
					autorizzazioni item2 = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "collaboratori"
					};
					item2.data_upd = item2.data_open;
					item2.time_last = item2.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello2)
					{
						item2.attivata = "1";
					}
					else
					{
						item2.attivata = "0";
					}
					dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan timeSpan2 = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + timeSpan2).Year - 1 < 18)
						{
							item2.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(item2.minorenne))
					{
						item2.minorenne = "0";
					}
					list.Add(item2);
					autorizzazioni item3 = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "esterni"
					};
					item3.data_upd = item3.data_open;
					item3.time_last = item3.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello3)
					{
						item3.attivata = "1";
					}
					else
					{
						item3.attivata = "0";
					}
					dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan timeSpan3 = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + timeSpan3).Year - 1 < 18)
						{
							item3.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(item3.minorenne))
					{
						item3.minorenne = "0";
					}
					list.Add(item3);
				}
				if (paziente.LivelloPrivacySole.HasValue)
				{
					if (list == null)
					{
						list = new List<autorizzazioni>();
					}
					autorizzazioni item4 = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "SOLE_mmg_1",
						attivata = Utils.ConvertPrivacySole(paziente.LivelloPrivacySole.Value)
					};
					item4.data_upd = item4.data_open;
					item4.time_last = item4.data_open;
					DateTime? dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan timeSpan4 = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + timeSpan4).Year - 1 < 18)
						{
							item4.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(item4.minorenne))
					{
						item4.minorenne = "0";
					}
					list.Add(item4);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return list;
		}

		/// <summary>
		/// Builds the cart_profilo row together with one cart_virtual NSTCABS flag row. The flag is
		/// "1" only when the clinical history is non-empty and addWnoteToProblemi is true. On error
		/// both halves are null.
		/// </summary>
		protected KeyValuePair<cart_profilo, cart_virtual> ConvertToCartProfilo(IPaziente paziente, bool addWnoteToProblemi)
		{
			try
			{
				cart_profilo cart_profilo = new cart_profilo();
				cart_profilo.codice = paziente.IdMw.IdStr;
				cart_profilo.data_open = DateTime.Now;
				cart_profilo.data_upd = cart_profilo.data_open;
				cart_profilo.time_last = cart_profilo.data_open;
				cart_profilo.rowid = MilleBridgeUtility.getUid6();
				cart_profilo.ora = cart_profilo.data_open.ToString("HH:mm");
				cart_profilo.wnote = paziente.StoriaClinica;
				cart_profilo.pa_grsang = paziente.GruppoSanguigno;
				cart_profilo.pa_rh = paziente.Rh;
				if (paziente.IDTitolare != null)
				{
					cart_profilo.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null && pazienteMW.Medico.IdMw != null)
					{
						cart_profilo.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				if (paziente.EsamiDonna != null)
				{
					// Non-numeric ages are silently skipped and leave the column unset.
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenarca) && int.TryParse(paziente.EsamiDonna.EtaMenarca, out var result))
					{
						cart_profilo.pa_menarca = result;
					}
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenopausa) && int.TryParse(paziente.EsamiDonna.EtaMenopausa, out var result2))
					{
						cart_profilo.pa_menop = result2;
					}
					cart_profilo.pa_abspo = paziente.EsamiDonna.NumeroAborti;
					cart_profilo.pa_gravid = paziente.EsamiDonna.NumeroGravidanze;
					cart_profilo.pa_ivg = paziente.EsamiDonna.NumeroInterruzioniVolontarieGravidanza;
				}
				cart_profilo.nl_organi_mancanti = paziente.OrganiMancanti;
				cart_profilo.feno = paziente.Etnicita;
				cart_profilo.pa_rh = paziente.Rh;
				cart_profilo.nl_emergenza_short = paziente.NoteEmergenza;
				// The donor flags are set only to "1" and never explicitly cleared.
				if (paziente.IsDonatore)
				{
					cart_profilo.nl_donatore_flag = "1";
				}
				if (paziente.IsDonatoreOrgani)
				{
					cart_profilo.nl_donatore_org = "1";
				}
				if (paziente.CauseMenopausa.HasValue)
				{
					cart_profilo.menopchir = Utils.CauseMenopausaToString(paziente.CauseMenopausa.Value);
				}
				// Only implant keys 1 to 3 are mapped. Other keys are ignored.
				if (paziente.Impianti != null)
				{
					if (paziente.Impianti.ContainsKey(1))
					{
						cart_profilo.nl_impianto1 = paziente.Impianti[1];
					}
					if (paziente.Impianti.ContainsKey(2))
					{
						cart_profilo.nl_impianto2 = paziente.Impianti[2];
					}
					if (paziente.Impianti.ContainsKey(3))
					{
						cart_profilo.nl_impianto3 = paziente.Impianti[3];
					}
				}
				cart_virtual cart_virtual = null;
				// The non-short-circuit "|" evaluates both sides. The result is the same as "||"
				// here.
				cart_virtual = ((string.IsNullOrEmpty(cart_profilo.wnote) | !addWnoteToProblemi) ? CreateRowCartVirtual(cart_profilo.codice, "0000009", "NSTCABS", "nstcabs", "0") : CreateRowCartVirtual(cart_profilo.codice, "0000009", "NSTCABS", "nstcabs", "1"));
				return new KeyValuePair<cart_profilo, cart_virtual>(cart_profilo, cart_virtual);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_profilo, cart_virtual>(null, null);
			}
		}

		/// <summary>
		/// Builds the extra-field rows for values that do not fit their columns, plus the
		/// health-card and identifier fields. A row already stored for a rowid is rewritten even
		/// when the value is now shorter or empty, so that the old overflow text is replaced.
		/// Requires IDTitolare to be non-null, otherwise this throws.
		/// </summary>
		protected List<cart_virtual> SetCartVirtual(IPaziente paz)
		{
			Dictionary<string, cart_virtual> dictionary = new Dictionary<string, cart_virtual>();
			List<string> rowids = new List<string>
			{
				"171209N",
				"171209C",
				"171209R",
				"171209D",
				"171209E",
				"TMRTSSR",
				"TMTVPRS",
				"TMDCNZN",
				"TMTVSTT",
				"TMSCDNZ"
			};
			List<string> existingCartVirtualRowid = getExistingCartVirtualRowid(paz.IdMw.IdStr, rowids);
			if (!string.IsNullOrEmpty(paz.Nome) || existingCartVirtualRowid.Contains("171209N"))
			{
				// A name longer than the pazienti.nome column is kept in full in a 171209N row.
				if ((!string.IsNullOrEmpty(paz.Nome) && paz.Nome.Length > LenghtChecker.GetLenght<pazienti>("nome")) || existingCartVirtualRowid.Contains("171209N"))
				{
					cart_virtual value = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209N", "171209N", paz.Nome);
					dictionary.Add("171209N", value);
				}
			}
			if (!string.IsNullOrEmpty(paz.Cognome) || existingCartVirtualRowid.Contains("171209C"))
			{
				if ((!string.IsNullOrEmpty(paz.Cognome) && paz.Cognome.Length > LenghtChecker.GetLenght<pazienti>("cognome")) || existingCartVirtualRowid.Contains("171209C"))
				{
					cart_virtual value2 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209C", "171209C", paz.Cognome);
					dictionary.Add("171209C", value2);
				}
			}
			bool flag = false;
			string valore = "";
			// valore keeps the address so that an existing 171209R row is refreshed with the short
			// value once it fits the column again. It is "" when the address is missing.
			if (paz.Residenza != null && !string.IsNullOrEmpty(paz.Residenza.Via))
			{
				valore = paz.Residenza.Via;
				if (paz.Residenza.Via.Length > LenghtChecker.GetLenght<nos_002>("resid_indi"))
				{
					cart_virtual value3 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209R", "171209R", paz.Residenza.Via);
					dictionary.Add("171209R", value3);
					flag = true;
				}
			}
			if (!flag && existingCartVirtualRowid.Contains("171209R"))
			{
				cart_virtual value4 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209R", "171209R", valore);
				dictionary.Add("171209R", value4);
			}
			flag = false;
			valore = "";
			if (paz.Domicilio != null && !string.IsNullOrEmpty(paz.Domicilio.Via))
			{
				valore = paz.Domicilio.Via;
				if (paz.Domicilio.Via.Length > LenghtChecker.GetLenght<nos_002>("pa_ind"))
				{
					cart_virtual value5 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209D", "171209D", paz.Domicilio.Via);
					dictionary.Add("171209D", value5);
					flag = true;
				}
			}
			if (!flag && existingCartVirtualRowid.Contains("171209D"))
			{
				cart_virtual value6 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209D", "171209D", valore);
				dictionary.Add("171209D", value6);
			}
			if (!string.IsNullOrEmpty(paz.Email) || existingCartVirtualRowid.Contains("171209E"))
			{
				if ((!string.IsNullOrEmpty(paz.Email) && paz.Email.Length > LenghtChecker.GetLenght<nos_002>("email")) || existingCartVirtualRowid.Contains("171209E"))
				{
					cart_virtual value7 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209E", "171209E", paz.Email);
					dictionary.Add("171209E", value7);
				}
			}
			// Health-card fields are always written when present, whatever their length.
			if (!string.IsNullOrEmpty(paz.CodiceTesseraSanitaria) || existingCartVirtualRowid.Contains("TMRTSSR"))
			{
				cart_virtual value8 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMRTSSR", "team_numero_tessera", paz.CodiceTesseraSanitaria);
				dictionary.Add("TMRTSSR", value8);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoPersonaleTessera) || existingCartVirtualRowid.Contains("TMTVPRS"))
			{
				cart_virtual value9 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMTVPRS", "team_codice_identificativo_perso", paz.IdentificativoPersonaleTessera);
				dictionary.Add("TMTVPRS", value9);
			}
			if (!string.IsNullOrEmpty(paz.CodiceNazioneTessera) || existingCartVirtualRowid.Contains("TMDCNZN"))
			{
				cart_virtual value10 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMDCNZN", "team_codice_nazione", paz.CodiceNazioneTessera);
				dictionary.Add("TMDCNZN", value10);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoIstituzioneTessera) || existingCartVirtualRowid.Contains("TMTVSTT"))
			{
				cart_virtual value11 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMTVSTT", "team_codice_identificativo_istit", paz.IdentificativoIstituzioneTessera);
				dictionary.Add("TMTVSTT", value11);
			}
			if (paz.ScadenzaTesseraSantiaria.HasValue)
			{
				// The date is stored as yyyy/MM/dd with the invariant-style slashes that
				// IntegraVirtual parses. An existing row with no date is blanked rather than
				// deleted.
				cart_virtual value12 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMSCDNZ", "team_data_scadenza", paz.ScadenzaTesseraSantiaria.Value.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
				dictionary.Add("TMSCDNZ", value12);
			}
			else if (existingCartVirtualRowid.Contains("TMSCDNZ"))
			{
				cart_virtual value13 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMSCDNZ", "team_data_scadenza", "");
				dictionary.Add("TMSCDNZ", value13);
			}
			if (!string.IsNullOrEmpty(paz.Flash))
			{
				cart_virtual value14 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "AVFLSH", "avflsh", "1");
				dictionary.Add("AVFLSH", value14);
			}
			if (paz.IdentificativoEsterno != null)
			{
				// Existing rows are looked up by sub-id (the identifier key), so that their rowids
				// are reused and updates overwrite rather than duplicate.
				Dictionary<string, string> rowidCartVirtual = getRowidCartVirtual(paz.IdMw.IdStr, "identificativo", paz.IdentificativoEsterno.Keys.ToList(), "identificativo_privato");
				foreach (KeyValuePair<string, string> pair in paz.IdentificativoEsterno)
				{
					string nuovoId;
					if (!rowidCartVirtual.ContainsKey(pair.Key))
					{
						// The new rowid is checked only against rows built in this call, not
						// against rowids already in the database.
						do
						{
							nuovoId = MilleBridgeUtility.getUid6();
						}
						while (dictionary.ContainsKey(nuovoId));
					}
					else
					{
						nuovoId = rowidCartVirtual[pair.Key];
					}
					cart_virtual value15 = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, nuovoId, "identificativo", pair.Value, "identificativo_privato", pair.Key);
					// Add throws if a fresh uid equals a reused rowid from another key.
					dictionary.Add(nuovoId, value15);
				}
			}
			if (dictionary.Count > 0)
			{
				List<cart_virtual> list = new List<cart_virtual>();
				foreach (KeyValuePair<string, cart_virtual> item in dictionary)
				{
					if (item.Value != null)
					{
						list.Add(item.Value);
					}
				}
				return list;
			}
			return new List<cart_virtual>();
		}

		/// <summary>
		/// Row in the generic sys_option/sys space. rowid and item_id identify the field.
		/// </summary>
		private cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore)
		{
			cart_virtual cart_virtual = new cart_virtual();
			cart_virtual.codice = idPaz;
			DateTime now = DateTime.Now;
			cart_virtual.data_open = now;
			cart_virtual.data_upd = now;
			cart_virtual.time_last = now;
			cart_virtual.rowid = nuovoId;
			cart_virtual.ora = now.ToString("HH:mm");
			cart_virtual.userid = idMedico;
			cart_virtual.virtual_id = "sys_option";
			cart_virtual.virtual_sub_id = "sys";
			cart_virtual.item_id = item_id;
			cart_virtual.valore = valore;
			return cart_virtual;
		}

		private cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore, string virt_id, string sub_id)
		{
			cart_virtual cart_virtual = new cart_virtual();
			cart_virtual.codice = idPaz;
			DateTime now = DateTime.Now;
			cart_virtual.data_open = now;
			cart_virtual.data_upd = now;
			cart_virtual.time_last = now;
			cart_virtual.rowid = nuovoId;
			cart_virtual.ora = now.ToString("HH:mm");
			cart_virtual.userid = idMedico;
			cart_virtual.virtual_id = virt_id;
			cart_virtual.virtual_sub_id = sub_id;
			cart_virtual.item_id = item_id;
			cart_virtual.valore = valore;
			return cart_virtual;
		}

		/// <summary>
		/// Collects every row to insert for one patient, truncated to column lengths, in
		/// dizDbModel. A null pazienti row aborts with an exception, while a null nos_002 is
		/// silently skipped. soloPazientiNos limits the output to those two tables.
		/// </summary>
		protected Dictionary<Type, System.Collections.IList> GetIPazienteDbModel(IPaziente paziente, Dictionary<Type, System.Collections.IList> dizDbModel, bool soloPazientiNos = false)
		{
			pazienti pazienti = ConvertToPazienti(paziente);
			if (pazienti != null)
			{
				pazienti = LenghtChecker.GetInsertableObject(pazienti, true);
				AddToDictionary(dizDbModel, pazienti);
			}
			else
			{
				throw new Exception("Impossibile importare il paziente");
			}
			nos_002 nos_ = ConvertToNos002(paziente);
			if (nos_ != null)
			{
				nos_ = LenghtChecker.GetInsertableObject(nos_, true);
				AddToDictionary(dizDbModel, nos_);
			}
			if (!soloPazientiNos)
			{
				List<autorizzazioni> list = ConvertToAutorizzazioni(paziente);
				if (list != null)
				{
					foreach (autorizzazioni item in list)
					{
						autorizzazioni insertableObject = LenghtChecker.GetInsertableObject(item, true);
						AddToDictionary(dizDbModel, insertableObject);
					}
				}
				KeyValuePair<cart_profilo, cart_virtual> keyValuePair = ConvertToCartProfilo(paziente, addWnoteToProblemi: true);
				if (keyValuePair.Key != null)
				{
					cart_profilo insertableObject2 = LenghtChecker.GetInsertableObject(keyValuePair.Key, true);
					AddToDictionary(dizDbModel, insertableObject2);
				}
				if (keyValuePair.Value != null)
				{
					cart_virtual insertableObject3 = LenghtChecker.GetInsertableObject(keyValuePair.Value, true);
					AddToDictionary(dizDbModel, insertableObject3);
				}
				List<cart_virtual> list2 = SetCartVirtual(paziente);
				if (list2.Count > 0)
				{
					foreach (cart_virtual item2 in list2)
					{
						cart_virtual insertableObject4 = LenghtChecker.GetInsertableObject(item2, true);
						AddToDictionary(dizDbModel, insertableObject4);
					}
				}
			}
			return dizDbModel;
		}

		/// <summary>
		/// Copies the fiscal and regional codes of the titular doctor onto each patient whose
		/// IDTitolare matches a loaded user. Patients with no match are left as they are.
		/// </summary>
		protected List<IPaziente> integraUsers(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			ICriterion iCriterion = Restrictions.In("userid", DbType.String, ids);
			List<users> list = storage.LoadData<users>(iCriterion, (string)null);
			if (list != null)
			{
				foreach (users profilo in list)
				{
					List<IPaziente> list2 = (from u in res
						where u.IDTitolare != null && u.IDTitolare.IdStr == profilo.userid
						select u).ToList();
					if (list2 != null && list2.Count > 0)
					{
						foreach (IPaziente item in list2)
						{
							item.CFTitolare = profilo.ut_cf;
							item.CodiceRegionaleTitolare = profilo.codice_regionale;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Copies clinical profile data back onto patients. Profiles that match no patient or
		/// several are only logged. Any exception stops enrichment for the rest of the list without
		/// being rethrown.
		/// </summary>
		protected List<IPaziente> IntegraProfiloPaz(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			try
			{
				ICriterion iCriterion = Restrictions.In("codice", DbType.String, ids);
				List<cart_profilo> list = storage.LoadData<cart_profilo>(iCriterion, (string)null);
				if (list != null)
				{
					foreach (cart_profilo profilo in list)
					{
						List<IPaziente> list2 = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == profilo.codice
							select u).ToList();
						if (list2 != null && list2.Count == 1)
						{
							list2[0].StoriaClinica = profilo.wnote;
							list2[0].GruppoSanguigno = profilo.pa_grsang;
							list2[0].Etnicita = profilo.feno;
							list2[0].Rh = profilo.pa_rh;
							list2[0].NoteEmergenza = profilo.nl_emergenza_short;
							list2[0].EsamiDonna = new EsamiFemminili();
							list2[0].EsamiDonna.EtaMenarca = profilo.pa_menarca.ToString();
							// A NULL column is not loaded into these numeric properties, so it reads
							// as 0 here.
							list2[0].EsamiDonna.EtaMenopausa = profilo.pa_menop.ToString();
							list2[0].EsamiDonna.NumeroAborti = (int)profilo.pa_abspo;
							list2[0].EsamiDonna.NumeroGravidanze = (int)profilo.pa_gravid;
							list2[0].EsamiDonna.NumeroInterruzioniVolontarieGravidanza = (int)profilo.pa_ivg;
							list2[0].OrganiMancanti = profilo.nl_organi_mancanti;
							list2[0].CauseMenopausa = Utils.StringToCauseMenopausa(profilo.menopchir);
							if (list2[0].Impianti == null)
							{
								list2[0].Impianti = new Dictionary<int, string>();
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto1))
							{
								// Dictionary.Add throws if Impianti already holds these keys, and
								// the catch then abandons the remaining profiles.
								list2[0].Impianti.Add(1, profilo.nl_impianto1);
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto2))
							{
								list2[0].Impianti.Add(2, profilo.nl_impianto2);
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto3))
							{
								list2[0].Impianti.Add(3, profilo.nl_impianto3);
							}
						}
						else
						{
							logger.Warn("cart_profilo " + profilo.rowid + " non associata");
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return res;
		}

		/// <summary>
		/// Picks the overflow value only when it is longer than the column value and the column
		/// value is longer than minLength. With minLength 23, a 24-character street and a
		/// 40-character overflow give the overflow. A blank column value is kept even when overflow
		/// exists.
		/// </summary>
		private string chooseValue(string normale, string toppa, int minLength)
		{
			if (string.IsNullOrWhiteSpace(toppa))
			{
				return normale;
			}
			if (string.IsNullOrWhiteSpace(normale))
			{
				return normale;
			}
			if (normale.Length <= minLength)
			{
				return normale;
			}
			if (toppa.Length > normale.Length)
			{
				return toppa;
			}
			return normale;
		}

		/// <summary>
		/// Maps virtual_sub_id to rowid for the patient's existing identifier rows. If a sub-id
		/// appears twice, the first is kept and the second is logged. Errors yield an empty map.
		/// </summary>
		private Dictionary<string, string> getRowidCartVirtual(string codicePaziente, string item_id, List<string> sub_id, string virtual_id)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			if (sub_id != null && sub_id.Count != 0)
			{
				try
				{
					ICriterion filterCriterion = Restrictions.And(Restrictions.Eq("codice", DbType.String, codicePaziente), Restrictions.Eq("virtual_id", DbType.String, virtual_id), Restrictions.Eq("item_id", DbType.String, item_id), Restrictions.In("virtual_sub_id", DbType.String, sub_id.ToList<object>()));
					List<cart_virtual> list = Storage.LoadData<cart_virtual>(filterCriterion, (string)null);
					if (list != null)
					{
						foreach (cart_virtual item in list)
						{
							if (dictionary.ContainsKey(item.virtual_sub_id))
							{
								logger.Error("cart_virtual- trovato duplicato per virtual_sub_id '" + item.virtual_sub_id + "' per il paziente " + item.codice);
							}
							else if (!string.IsNullOrWhiteSpace(item.rowid))
							{
								dictionary.Add(item.virtual_sub_id, item.rowid);
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error(this, ex);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Returns the distinct rowids among those requested that already exist for the patient. A
		/// blank patient code or an empty list returns empty without a query. Query errors are
		/// logged and give whatever was collected.
		/// </summary>
		private List<string> getExistingCartVirtualRowid(string codicePaziente, List<string> rowids)
		{
			List<string> list = new List<string>();
			if (string.IsNullOrWhiteSpace(codicePaziente))
			{
				logger.Error("Codice paziente vuoto - impossibile estrarre");
				return list;
			}
			if (rowids == null || rowids.Count == 0)
			{
				return list;
			}
			try
			{
				ICriterion filterCriterion = Restrictions.And(Restrictions.Eq("codice", DbType.String, codicePaziente), Restrictions.In("rowid", DbType.String, rowids.ToList<object>()));
				List<cart_virtual> list2 = Storage.LoadData<cart_virtual>(filterCriterion, (string)null);
				if (list2 != null)
				{
					foreach (cart_virtual item in list2)
					{
						if (list.Contains(item.rowid))
						{
							logger.Error("cart_virtual- trovato duplicato per rowids '" + item.rowid + "' per il paziente " + item.codice);
						}
						else if (!string.IsNullOrWhiteSpace(item.rowid))
						{
							list.Add(item.rowid);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
			}
			return list;
		}

		/// <summary>
		/// Applies the overflow and health-card rows to the loaded patients. Only sys_option/sys
		/// rows with item_id starting with 171209, the listed team_ items, and all
		/// identificativo_privato rows are read.
		/// </summary>
		protected List<IPaziente> IntegraVirtual(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			try
			{
				ICriterion left = Restrictions.In("codice", DbType.String, ids);
				List<object> rowids = new List<object>
				{
					"team_codice_nazione",
					"team_codice_identificativo_istit",
					"team_codice_identificativo_perso",
					"team_data_scadenza",
					"team_numero_tessera"
				};
				ICriterion lhs = Restrictions.Eq("virtual_id", DbType.String, "sys_option").And(Restrictions.Eq("virtual_sub_id", DbType.String, "sys").And(Restrictions.Like("item_id", "171209%").Or(Restrictions.In("item_id", DbType.String, rowids))));
				ICriterion rhs = Restrictions.Eq("virtual_id", DbType.String, "identificativo_privato");
				ICriterion rhs2 = Restrictions.Or(lhs, rhs);
				ICriterion filterCriterion = Restrictions.And(left, rhs2);
				List<cart_virtual> list = storage.LoadData<cart_virtual>(filterCriterion, (string)null);
				if (list != null)
				{
					foreach (cart_virtual virtuale in list)
					{
						List<IPaziente> list2 = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == virtuale.codice
							select u).ToList();
						if (list2 == null || list2.Count != 1)
						{
							logger.Warn("cart_virtual " + virtuale.rowid + " non associata");
							continue;
						}
						if (virtuale.item_id == "identificativo")
						{
							if (list2[0].IdentificativoEsterno == null)
							{
								list2[0].IdentificativoEsterno = new Dictionary<string, string>();
							}
							// The first identifier for a key wins and later duplicates are only
							// logged. A null valore makes ToString throw.
							if (!list2[0].IdentificativoEsterno.ContainsKey(virtuale.virtual_sub_id.ToString()))
							{
								list2[0].IdentificativoEsterno.Add(virtuale.virtual_sub_id.ToString(), virtuale.valore.ToString());
							}
							else
							{
								logger.Error("Trovato identificativo duplicato sul paziente '" + list2[0].IdMw.IdStr + "' con chiave '" + virtuale.virtual_sub_id + "'");
							}
							continue;
						}
						if (virtuale.item_id == "171209R")
						{
							if (list2[0].Residenza == null)
							{
								list2[0].Residenza = new Indirizzo();
							}
							list2[0].Residenza.Via = chooseValue(list2[0].Residenza.Via, virtuale.valore, 23);
							continue;
						}
						if (virtuale.item_id == "171209D")
						{
							if (list2[0].Domicilio == null)
							{
								list2[0].Domicilio = new Indirizzo();
							}
							list2[0].Domicilio.Via = chooseValue(list2[0].Domicilio.Via, virtuale.valore, 23);
							continue;
						}
						if (virtuale.item_id == "171209E")
						{
							// Overflow email is applied only when the column email is non-empty,
							// which chooseValue would require anyway.
							if (!string.IsNullOrEmpty(list2[0].Email))
							{
								list2[0].Email = chooseValue(list2[0].Email, virtuale.valore, 38);
							}
							continue;
						}
						if (virtuale.item_id == "171209C")
						{
							list2[0].Cognome = chooseValue(list2[0].Cognome, virtuale.valore, 28);
							continue;
						}
						if (virtuale.item_id == "171209N")
						{
							list2[0].Nome = chooseValue(list2[0].Nome, virtuale.valore, 18);
							continue;
						}
						if (virtuale.item_id == "team_numero_tessera")
						{
							list2[0].CodiceTesseraSanitaria = virtuale.valore;
							continue;
						}
						if (virtuale.item_id == "team_data_scadenza")
						{
							if (string.IsNullOrEmpty(virtuale.valore))
							{
								continue;
							}
							// Dates in another format are ignored and leave the expiry unset.
							try
							{
								list2[0].ScadenzaTesseraSantiaria = DateTime.ParseExact(virtuale.valore, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
							}
							catch
							{
							}
							continue;
						}
						if (virtuale.item_id == "team_codice_identificativo_perso")
						{
							list2[0].IdentificativoPersonaleTessera = virtuale.valore;
							continue;
						}
						if (virtuale.item_id == "team_codice_identificativo_istit")
						{
							list2[0].IdentificativoIstituzioneTessera = virtuale.valore;
							continue;
						}
						// Both the camel-case and the underscore item ids are accepted.
						if (virtuale.item_id == "teamCodiceNazione" || virtuale.item_id == "team_codice_nazione")
						{
							list2[0].CodiceNazioneTessera = virtuale.valore;
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return res;
		}

		protected List<IPaziente> integraPazEse(List<IPaziente> res, List<object> ids, MilleDbStorage storag)
		{
			try
			{
				// The underscore is escaped, so only cod_ese values beginning with a literal "_"
				// match. Substring(1) then removes that prefix.
				ICriterion iCriterion = Restrictions.In("codice", DbType.String, ids).And(Restrictions.Like("cod_ese", "\\_%"));
				List<cart_paz_ese> list = storag.LoadData<cart_paz_ese>(iCriterion, (string)null);
				if (list != null)
				{
					foreach (cart_paz_ese profilo in list)
					{
						List<IPaziente> list2 = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == profilo.codice
							select u).ToList();
						if (list2 != null && list2.Count == 1 && !string.IsNullOrWhiteSpace(profilo.cod_ese))
						{
							list2[0].DettaglioConvenzione = Utils.ConvertTipoAssistito(profilo.cod_ese.Substring(1));
						}
						else
						{
							logger.Warn("cart_paz_ese " + profilo.rowid + " non associata");
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return res;
		}

		/// <summary>
		/// Sets LivelloPrivacySole from the SOLE_mmg_1 consent row. Rows matching no patient or
		/// several are logged and skipped.
		/// </summary>
		protected List<IPaziente> integraSole(List<IPaziente> res, List<object> ids, MilleDbStorage storag)
		{
			try
			{
				ICriterion iCriterion = Restrictions.In("codice", DbType.String, ids).And(Restrictions.Eq("tipo", DbType.String, "SOLE_mmg_1"));
				List<autorizzazioni> list = storag.LoadData<autorizzazioni>(iCriterion, (string)null);
				if (list != null)
				{
					foreach (autorizzazioni profilo in list)
					{
						List<IPaziente> list2 = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == profilo.codice
							select u).ToList();
						if (list2 != null && list2.Count == 1)
						{
							list2[0].LivelloPrivacySole = Utils.ConvertPrivacySole(profilo.attivata);
						}
						else
						{
							logger.Warn("autorizzazioni non associata per paziente " + profilo.codice);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return res;
		}
	}
}
