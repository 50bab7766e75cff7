/*
 * Maps patients between database rows and the IPazienteBase/IPaziente objects, in both directions.
 * Reads go through getFilter, which builds criteria and an optional LIMIT tail for
 * Storage.LoadData over pazienti joined with nos_002. ProcessPatientList then turns each joined
 * row into a patient, resolving cadastral codes, cities and region codes through AddressUtils with
 * per-batch caches held in the three dictionary fields. The integra/Integra methods enrich an
 * already built list in place with users, cart_profilo, cart_virtual, exemption and SOLE consent
 * rows matched by patient code. Writes go the other way: GetIPazienteDbModel runs the ConvertTo
 * methods and SetCartVirtual and collects their rows by type, and IntegraVirtual reads back the
 * same item_id values that SetCartVirtual writes.
 */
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
	/// Subclasses call the protected helpers; all of them share the three cache fields, which
	/// ProcessPatientList replaces at its start and clears at its end.
	/// </summary>
	public abstract class AbstractPatientAdapter : AbstractAdapter
	{
		/// <summary>
		/// Cache from ISTAT municipality code to cadastral code, filled by GetCodiceCatastale; a
		/// null lookup result is stored too, so that code is not queried again within the batch.
		/// </summary>
		private Dictionary<string, string> dizCatastali;

		/// <summary>
		/// Cache from province to region code, used by GetCodiceRegione for both the Appartenenza
		/// and the Assistenza province.
		/// </summary>
		private Dictionary<string, string> dizProvince;

		/// <summary>
		/// ISTAT code to city object, filled by GetComune.
		/// </summary>
		private Dictionary<string, ICity> dizComuni;

		private static ILog logger = LogManager.GetLogger(typeof(AbstractPatientAdapter));

		public AbstractPatientAdapter(DBConnectionParams BackEnd)
			: base(BackEnd)
		{
			// The caches start empty here, but ProcessPatientList allocates fresh ones anyway, so
			// their content only lives for one batch.
			dizCatastali = new Dictionary<string, string>();
			dizProvince = new Dictionary<string, string>();
			dizComuni = new Dictionary<string, ICity>();
		}

		/// <summary>
		/// Memoized lookup: a blank code gives null without touching storage; otherwise the first
		/// call for a code asks AddressUtils and later calls in the same batch return the stored
		/// value.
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
			if (!dizCatastali.ContainsKey(istat))
			{
				dizCatastali.Add(istat, codiceCatastale);
			}
			return codiceCatastale;
		}

		/// <summary>
		/// Same pattern as GetCodiceCatastale, keyed by province: a batch of 100 patients whose
		/// health units all sit in one province queries AddressUtils once for that province.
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
		/// Resolves a city from its ISTAT code and name through AddressUtils; a blank code returns
		/// null before any lookup, and the result is recorded in dizComuni under the code.
		/// </summary>
		private ICity GetComune(string codiceIstat, string nomeComune, MilleDbStorage storage)
		{
			if (string.IsNullOrWhiteSpace(codiceIstat))
			{
				return null;
			}
			ICity comune = AddressUtils.GetComune(codiceIstat, nomeComune, storage);
			if (!dizComuni.ContainsKey(codiceIstat))
			{
				dizComuni.Add(codiceIstat, comune);
			}
			return comune;
		}

		/// <summary>
		/// Builds one T per joined row, in input order; empty input gives an empty list. T must
		/// implement IPazienteBase, have a public parameterless constructor, and create
		/// Appartenenza and Assistenza itself, because the code writes into both without checking
		/// them.
		/// </summary>
		protected List<IPazienteBase> ProcessPatientList<T>(List<pazienti_nos02> data, MilleDbStorage storage)
		{
			List<IPazienteBase> elencoPazienti = new List<IPazienteBase>();
			// Fresh caches for this batch, so codes resolved in an earlier call are looked up
			// again; they are cleared again before returning.
			dizCatastali = new Dictionary<string, string>();
			dizProvince = new Dictionary<string, string>();
			dizComuni = new Dictionary<string, ICity>();
			foreach (pazienti_nos02 rigaPaziente in data)
			{
				// If T does not implement IPazienteBase, the as cast yields null and the next
				// assignment throws.
				object istanza = Activator.CreateInstance<T>();
				IPazienteBase pazienteBase = istanza as IPazienteBase;
				pazienteBase.Cognome = rigaPaziente.cognome;
				pazienteBase.Nome = rigaPaziente.nome;
				// Runs after Cognome and Nome are set because the error message it may write
				// embeds both names.
				ConvetCodeToHex(pazienteBase, rigaPaziente.codice);
				// Only the exact string "M" maps to Maschio; any other value, including null or a
				// lower-case "m", becomes Femmina.
				pazienteBase.Sesso = ((rigaPaziente.sesso == "M") ? Sesso.Maschio : Sesso.Femmina);
				pazienteBase.CodiceFiscale = rigaPaziente.codice_fiscale;
				pazienteBase.DataNascita = rigaPaziente.nascita;
				pazienteBase.ComuneNascita = rigaPaziente.comune_di_nascita;
				pazienteBase.ProvinciaNascita = rigaPaziente.provincia_nascita;
				pazienteBase.CodiceComuneNascita = rigaPaziente.codice_comune_nasc;
				// The cadastral code is derived only when the birth municipality code is present.
				if (!string.IsNullOrWhiteSpace(pazienteBase.CodiceComuneNascita))
				{
					pazienteBase.CodiceCatastaleComuneNascita = GetCodiceCatastale(pazienteBase.CodiceComuneNascita, storage);
				}
				IAddress indirizzoResidenza = new Indirizzo();
				// The city is resolved when either the residence code or the name is present;
				// province, postcode and street are copied whether or not a city was found.
				if (!string.IsNullOrWhiteSpace(rigaPaziente.resid_codice) || !string.IsNullOrWhiteSpace(rigaPaziente.comu_resid))
				{
					// GetComune returns ICity, so this cast needs AddressUtils to hand back a
					// Comune or null.
					indirizzoResidenza.Comune = (Comune)GetComune(rigaPaziente.resid_codice, rigaPaziente.comu_resid, storage);
				}
				indirizzoResidenza.Provincia = rigaPaziente.resid_pro;
				indirizzoResidenza.Cap = rigaPaziente.resid_cap;
				AddressUtils.setCivicAndAddress(indirizzoResidenza, rigaPaziente.resid_civico, rigaPaziente.resid_indi);
				pazienteBase.Residenza = indirizzoResidenza;
				// The domicile is assembled from the pa_ columns the same way as the residence.
				IAddress indirizzoDomicilio = new Indirizzo();
				indirizzoDomicilio.Cap = rigaPaziente.pa_cap;
				if (!string.IsNullOrWhiteSpace(rigaPaziente.pa_cit_codice) || !string.IsNullOrWhiteSpace(rigaPaziente.pa_cit))
				{
					indirizzoDomicilio.Comune = (Comune)GetComune(rigaPaziente.pa_cit_codice, rigaPaziente.pa_cit, storage);
				}
				AddressUtils.setCivicAndAddress(indirizzoDomicilio, rigaPaziente.domi_civico, rigaPaziente.pa_ind);
				indirizzoDomicilio.Provincia = rigaPaziente.pa_pro;
				pazienteBase.Domicilio = indirizzoDomicilio;
				// ASL codes are padded to three characters by NormalizeASLCode; the region code is
				// looked up only when the province is not blank.
				pazienteBase.Appartenenza.Codice = NormalizeASLCode(rigaPaziente.app_usl);
				pazienteBase.Appartenenza.Provincia = rigaPaziente.app_usl_pro;
				if (!string.IsNullOrWhiteSpace(pazienteBase.Appartenenza.Provincia))
				{
					pazienteBase.Appartenenza.CodiceRegione = GetCodiceRegione(pazienteBase.Appartenenza.Provincia, storage);
				}
				pazienteBase.Appartenenza.Distretto = rigaPaziente.app_usl_distr;
				pazienteBase.Assistenza.Codice = NormalizeASLCode(rigaPaziente.pa_usl);
				pazienteBase.Assistenza.Provincia = rigaPaziente.pa_usl_pro;
				if (!string.IsNullOrWhiteSpace(pazienteBase.Assistenza.Provincia))
				{
					pazienteBase.Assistenza.CodiceRegione = GetCodiceRegione(pazienteBase.Assistenza.Provincia, storage);
				}
				pazienteBase.Assistenza.Distretto = rigaPaziente.pa_usl_distr;
				pazienteBase.Email = rigaPaziente.email;
				pazienteBase.Cellulare = rigaPaziente.tel_cell;
				pazienteBase.Telefono = rigaPaziente.pa_tel;
				// Language falls back to Italiano for anything other than exactly "DE".
				pazienteBase.Lingua = ChooseLanguage(rigaPaziente.pa_cod_lingua);
				pazienteBase.MmgDataScelta = rigaPaziente.pa_dscelta;
				pazienteBase.MmgDataRevoca = rigaPaziente.pa_drevoca;
				pazienteBase.CodiceSanitario = rigaPaziente.pa_uslcode;
				pazienteBase.TipoConvenzione = Utils.ConvertConvenzione(rigaPaziente.pa_convenzione);
				pazienteBase.StatoRevoca = Utils.ConvertStatoRevoca(rigaPaziente.motivo_revoca);
				pazienteBase.Titolo = rigaPaziente.titolo;
				pazienteBase.Istruzione = rigaPaziente.pa_istr;
				pazienteBase.StatoCivile = rigaPaziente.pa_sciv;
				// A Morte object exists only when the death date has a value; cause code and
				// description are ignored otherwise.
				if (rigaPaziente.decesso.HasValue)
				{
					pazienteBase.Decesso = new Morte();
					pazienteBase.Decesso.CodiceCausa = rigaPaziente.pa_codmor;
					pazienteBase.Decesso.Data = rigaPaziente.decesso.Value;
					pazienteBase.Decesso.Descrizione = rigaPaziente.pa_cmorte;
				}
				elencoPazienti.Add(pazienteBase);
			}
			dizCatastali.Clear();
			dizProvince.Clear();
			dizComuni.Clear();
			return elencoPazienti;
		}

		/// <summary>
		/// Case-sensitive: "de" or "De" give Italiano, as do null, empty and unknown codes.
		/// ConvertToPazienti writes back "DE" or "IT", so the two directions match.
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
		/// Accepts only a 22-character patient code and wraps it in IdMwPatient; any other length
		/// leaves IdMw unset and puts an access message naming the patient into ErrorMessage
		/// instead of throwing.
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
		/// Left-pads to three characters by prefixing "000" and keeping the last three: "12"
		/// becomes "00012" then "012", "5" becomes "005", while "1234" becomes "234" because only
		/// the tail is kept. Null or empty gives an empty string.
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
		/// Validates and compacts the caller's list in place: null throws, null and empty entries
		/// are removed, and a list left empty throws, so afterwards it holds at least one non-empty
		/// code. Whitespace-only entries are kept.
		/// </summary>
		protected void CleanList(List<string> cfLst)
		{
			if (cfLst == null)
			{
				throw new Exception("Bad Parameter: cfLst");
			}
			if (cfLst.Count > 0)
			{
				cfLst.RemoveAll(cf => string.IsNullOrEmpty(cf));
			}
			if (cfLst.Count == 0)
			{
				throw new Exception("Bad Parameter: cfLst empty");
			}
		}

		/// <summary>
		/// Builds one restriction per supplied filter and loads the matching pazienti rows joined
		/// with nos_002. A null or empty list adds no restriction, so with every argument null
		/// every joined row is loaded. A maxresult below zero means no limit.
		/// </summary>
		protected List<pazienti_nos02> getFilter(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<string> extCodeLst = null, Convenzione? soloConvenzione = null, DateTime? inseritiDopo = null)
		{
			List<ICriterion> criteri = new List<ICriterion>();
			if (cfLst != null)
			{
				// Restrictions.In is given a List<object>, so the strings are copied into one; the
				// same happens for each list filter below.
				List<object> codiciFiscali = new List<object>();
				foreach (string codiceFiscale in cfLst)
				{
					codiciFiscali.Add(codiceFiscale);
				}
				if (codiciFiscali.Count > 0)
				{
					criteri.Add(Restrictions.In("codice_fiscale", DbType.String, codiciFiscali));
				}
			}
			if (userId != null)
			{
				List<object> idMedici = new List<object>();
				foreach (string idMedico in userId)
				{
					idMedici.Add(idMedico);
				}
				if (idMedici.Count > 0)
				{
					criteri.Add(Restrictions.In("pa_medi", DbType.String, idMedici));
				}
			}
			if (idLst != null)
			{
				List<object> codiciPaziente = new List<object>();
				foreach (string codicePaziente in idLst)
				{
					codiciPaziente.Add(codicePaziente);
				}
				if (codiciPaziente.Count > 0)
				{
					criteri.Add(Restrictions.In("codice", DbType.String, codiciPaziente));
				}
			}
			if (!string.IsNullOrEmpty(name))
			{
				// ILike with a trailing % is a case-insensitive prefix match: "ros" matches
				// "Rossi" and "ROSSINI".
				criteri.Add(Restrictions.ILike("nome", name + "%"));
			}
			if (!string.IsNullOrEmpty(surname))
			{
				criteri.Add(Restrictions.ILike("cognome", surname + "%"));
			}
			if (nonRevocatiAllaData.HasValue)
			{
				// Keeps patients never revoked or revoked after the given date; a revocation on
				// exactly that date is excluded because the comparison is strict.
				ICriterion criterioNonRevocati = Restrictions.Or(Restrictions.IsNull("pa_drevoca"), Restrictions.Gt("pa_drevoca", DbType.Date, nonRevocatiAllaData.Value));
				criteri.Add(criterioNonRevocati);
			}
			if (nonDecedutiAllaData.HasValue)
			{
				// Same rule for death: no death date, or one strictly after the given date.
				ICriterion criterioNonDeceduti = Restrictions.Or(Restrictions.IsNull("decesso"), Restrictions.Gt("decesso", DbType.Date, nonDecedutiAllaData.Value));
				criteri.Add(criterioNonDeceduti);
			}
			if (extCodeLst != null)
			{
				List<object> codiciEsterni = new List<object>();
				foreach (string codiceEsterno in extCodeLst)
				{
					codiciEsterni.Add(codiceEsterno);
				}
				if (codiciEsterni.Count > 0)
				{
					criteri.Add(Restrictions.In("external_code", DbType.String, codiciEsterni));
				}
			}
			if (soloConvenzione.HasValue)
			{
				// A Convenzione that Utils.ConvertConvenzione maps to a blank string adds no
				// restriction.
				string convenzione = Utils.ConvertConvenzione(soloConvenzione);
				if (!string.IsNullOrWhiteSpace(convenzione))
				{
					criteri.Add(Restrictions.Eq("pa_convenzione", DbType.String, convenzione));
				}
			}
			if (inseritiDopo.HasValue)
			{
				// Qualified with the table name because both pazienti and nos_002 carry data_open,
				// and the join would make a bare name ambiguous.
				criteri.Add(Restrictions.Gt("pazienti.data_open", DbType.DateTime, inseritiDopo.Value));
			}
			ICriterion filtro = null;
			// Several criteria are ANDed, a single one is used as is, and with none the filter
			// stays null.
			if (criteri.Count != 0)
			{
				if (criteri.Count > 1)
				{
					filtro = Restrictions.And(criteri.ToArray());
				}
				else
				{
					filtro = criteri[0];
				}
			}
			string coda = null;
			// maxresult 0 yields " LIMIT 0 ", which returns no rows; the default -1 leaves the
			// tail null.
			if (maxresult >= 0)
			{
				coda = " LIMIT " + maxresult + " ";
			}
			// The join on codice means a patient without a nos_002 row is not returned.
			string sqlBase = "select * from pazienti join nos_002 using(codice) ";
			return Storage.LoadData<pazienti_nos02>(sqlBase, filtro, coda);
		}

		/// <summary>
		/// Deletes a patient by code and returns true only when the pazienti delete removed at
		/// least one row; an empty code returns false without touching storage. When requested, a
		/// delstory row carrying the code, table name, current time and doctor id is handed to
		/// DeleteData.
		/// </summary>
		protected bool deletePatient(string pazId, bool deleteFamiglia, bool insertInDelStory, string idMedico)
		{
			bool eliminato = false;
			if (string.IsNullOrEmpty(pazId))
			{
				return false;
			}
			delstory rigaDelStory = null;
			if (insertInDelStory)
			{
				rigaDelStory = new delstory();
				rigaDelStory.codice = pazId;
				rigaDelStory.data_upd = DateTime.Now;
				rigaDelStory.ds_id = GetDelStoryUniqueId();
				rigaDelStory.tabella = "pazienti";
				rigaDelStory.time_last = rigaDelStory.data_upd;
				rigaDelStory.userid = idMedico;
			}
			string famiglia = null;
			// The family code is read before the delete, since afterwards the row can no longer be
			// found; it is taken only when exactly one row matches.
			if (deleteFamiglia)
			{
				List<string> codiciPaziente = new List<string>
				{
					pazId
				};
				List<pazienti_nos02> righePaziente = getFilter(null, null, codiciPaziente, null, null, null, null, -1, null, null, null);
				if (righePaziente.Count == 1)
				{
					famiglia = righePaziente[0].cod_fam;
				}
			}
			ICriterion filtro = Restrictions.Eq("codice", DbType.String, pazId);
			int cancellati = Storage.DeleteData<pazienti>(filtro, rigaDelStory);
			// Token and delstory rows for the code are removed only after the patient row itself
			// was deleted.
			if (cancellati > 0)
			{
				eliminato = true;
				filtro = Restrictions.Eq("info_id", DbType.String, pazId);
				cancellati = Storage.DeleteData<gettoni>(filtro);
				filtro = Restrictions.Eq("codice", DbType.String, pazId);
				cancellati = Storage.DeleteData<delstory>(filtro);
			}
			// cancellati holds the result of the last delete that ran, so the family is removed whenever
			// a code was found. This also happens when the patient row itself was not there.
			if (cancellati >= 0 && !string.IsNullOrEmpty(famiglia))
			{
				Storage.DeleteFamiglia(famiglia, true, null);
			}
			return eliminato;
		}

		/// <summary>
		/// Builds the nos_002 row (addresses, contacts, health units, revocation) from a patient.
		/// All timestamps share one DateTime.Now reading and ora is its HH:mm text. Any exception,
		/// such as a null IdMw, is logged and returns null, which GetIPazienteDbModel skips.
		/// </summary>
		protected nos_002 ConvertToNos002(IPaziente paziente)
		{
			try
			{
				nos_002 rigaNos = new nos_002();
				rigaNos.codice = paziente.IdMw.IdStr;
				DateTime now = DateTime.Now;
				rigaNos.data_upd = now;
				rigaNos.time_last = now;
				rigaNos.data_open = now;
				rigaNos.rowid = MilleBridgeUtility.getUid6();
				rigaNos.ora = rigaNos.data_open.ToString("HH:mm");
				// The owner doctor comes from IDTitolare first; a PazienteMW without IDTitolare
				// falls back to its Medico, and otherwise pa_medi and userid stay unset.
				if (paziente.IDTitolare != null)
				{
					rigaNos.pa_medi = paziente.IDTitolare.IdStr;
					rigaNos.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null)
					{
						rigaNos.pa_medi = pazienteMW.Medico.IdMw.IdStr;
						rigaNos.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				if (paziente.FamigliaPaziente != null && paziente.FamigliaPaziente.Id != null)
				{
					rigaNos.cod_fam = paziente.FamigliaPaziente.Id;
				}
				if (paziente.Residenza != null)
				{
					if (paziente.Residenza.Comune != null)
					{
						rigaNos.comu_resid = paziente.Residenza.Comune.Nome;
						rigaNos.resid_codice = paziente.Residenza.Comune.CodiceIstat;
					}
					rigaNos.resid_cap = paziente.Residenza.Cap;
					rigaNos.resid_indi = paziente.Residenza.Via;
					rigaNos.resid_pro = paziente.Residenza.Provincia;
					// An empty province is filled from the city, so a known city still yields a
					// province column.
					if (string.IsNullOrEmpty(rigaNos.resid_pro) && paziente.Residenza.Comune != null)
					{
						rigaNos.resid_pro = paziente.Residenza.Comune.Provincia;
					}
					rigaNos.resid_civico = paziente.Residenza.Numero;
				}
				if (paziente.Domicilio != null)
				{
					if (paziente.Domicilio.Comune != null)
					{
						rigaNos.pa_cit = paziente.Domicilio.Comune.Nome;
						rigaNos.pa_cit_codice = paziente.Domicilio.Comune.CodiceIstat;
					}
					rigaNos.pa_ind = paziente.Domicilio.Via;
					rigaNos.pa_cap = paziente.Domicilio.Cap;
					rigaNos.pa_pro = paziente.Domicilio.Provincia;
					if (string.IsNullOrEmpty(rigaNos.pa_pro) && paziente.Domicilio.Comune != null)
					{
						rigaNos.pa_pro = paziente.Domicilio.Comune.Provincia;
					}
					rigaNos.domi_civico = paziente.Domicilio.Numero;
				}
				rigaNos.pa_tel = paziente.Telefono;
				rigaNos.pa_istr = paziente.Istruzione;
				rigaNos.pa_uslcode = paziente.CodiceSanitario;
				rigaNos.pa_sermil = paziente.ServizioMilitare;
				rigaNos.pa_ini = paziente.Avvertenza;
				rigaNos.pa_flash = paziente.Flash;
				rigaNos.pa_sciv = paziente.StatoCivile;
				rigaNos.pa_dscelta = paziente.MmgDataScelta;
				rigaNos.pa_drevoca = paziente.MmgDataRevoca;
				// Referent name and surname share one column as Nome, a space, then Cognome: "X"
				// and "Y" give "X Y".
				if (paziente.Referente != null)
				{
					rigaNos.refer_1_nome_cogn = paziente.Referente.Nome + " " + paziente.Referente.Cognome;
					if (paziente.Referente.Residenza != null)
					{
						rigaNos.refer_1_indirizzo = paziente.Referente.Residenza.Via;
					}
					rigaNos.refer_1_telefono = paziente.Referente.Telefono;
				}
				rigaNos.email = paziente.Email;
				rigaNos.tel_cell = paziente.Cellulare;
				rigaNos.motivo_revoca = Utils.ConvertStatoRevoca(paziente.StatoRevoca);
				// Health-unit codes are copied as given, without the padding NormalizeASLCode
				// applies when reading.
				if (paziente.Assistenza != null)
				{
					rigaNos.pa_usl = paziente.Assistenza.Codice;
					rigaNos.pa_usl_pro = paziente.Assistenza.Provincia;
					rigaNos.pa_usl_distr = paziente.Assistenza.Distretto;
				}
				if (paziente.Appartenenza != null)
				{
					rigaNos.app_usl = paziente.Appartenenza.Codice;
					rigaNos.app_usl_pro = paziente.Appartenenza.Provincia;
					rigaNos.app_usl_distr = paziente.Appartenenza.Distretto;
				}
				return rigaNos;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the pazienti row with identity, birth, death and privacy fields. As in
		/// ConvertToNos002, a failure is logged and returns null, but GetIPazienteDbModel turns
		/// that null into an exception.
		/// </summary>
		protected pazienti ConvertToPazienti(IPaziente paziente)
		{
			try
			{
				pazienti rigaPazienti = new pazienti();
				rigaPazienti.codice = paziente.IdMw.IdStr;
				DateTime now = DateTime.Now;
				rigaPazienti.data_upd = now;
				rigaPazienti.time_last = now;
				rigaPazienti.data_open = now;
				if (paziente.IDTitolare != null)
				{
					rigaPazienti.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null)
					{
						rigaPazienti.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				// external_code is set only for PazienteMW instances.
				if (paziente is PazienteMW)
				{
					PazienteMW pazienteMWEsterno = paziente as PazienteMW;
					rigaPazienti.external_code = pazienteMWEsterno.IdEsterno;
				}
				rigaPazienti.codice_fiscale = paziente.CodiceFiscale;
				rigaPazienti.cognome = paziente.Cognome;
				rigaPazienti.comune_di_nascita = paziente.ComuneNascita;
				rigaPazienti.codice_comune_nasc = paziente.CodiceComuneNascita;
				if (paziente.Decesso != null)
				{
					rigaPazienti.decesso = paziente.Decesso.Data;
				}
				rigaPazienti.nascita = paziente.DataNascita;
				rigaPazienti.nome = paziente.Nome;
				if (paziente.Decesso != null)
				{
					// The death hour is the time part of Decesso.Data, formatted as HH:mm.
					rigaPazienti.ora_decesso = paziente.Decesso.Data.ToString("HH:mm");
				}
				rigaPazienti.provincia_nascita = paziente.ProvinciaNascita;
				// Anything other than Maschio is stored as "F" and any language other than Tedesco
				// as "IT", mirroring the read side in ProcessPatientList and ChooseLanguage.
				rigaPazienti.sesso = ((paziente.Sesso != Sesso.Maschio) ? "F" : "M");
				rigaPazienti.titolo = paziente.Titolo;
				if (paziente.Decesso != null)
				{
					rigaPazienti.pa_cmorte = paziente.Decesso.Descrizione;
					rigaPazienti.pa_codmor = paziente.Decesso.CodiceCausa;
				}
				rigaPazienti.pa_convenzione = Utils.ConvertConvenzione(paziente.TipoConvenzione);
				rigaPazienti.pa_cod_lingua = ((paziente.Lingua != Lingua.Tedesco) ? "IT" : "DE");
				// Livello1 to Livello3 map to "1" to "3" and the standard level to null;
				// ConvertToAutorizzazioni encodes the same level as separate rows.
				if (paziente.LivelloPrivacy == LivelloPrivacy.LivelloStd)
				{
					rigaPazienti.prv_autorizz = null;
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello1)
				{
					rigaPazienti.prv_autorizz = "1";
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello2)
				{
					rigaPazienti.prv_autorizz = "2";
				}
				else if (paziente.LivelloPrivacy == LivelloPrivacy.Livello3)
				{
					rigaPazienti.prv_autorizz = "3";
				}
				rigaPazienti.prv_nota = paziente.NotaPrivacy;
				return rigaPazienti;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// For any non-standard privacy level, returns three rows (titolare, collaboratori,
		/// esterni) in which only the one matching Livello1, Livello2 or Livello3 is active, plus a
		/// SOLE_mmg_1 row when LivelloPrivacySole has a value. With the standard level and no SOLE
		/// level it returns null. Errors are logged and the rows added so far are returned.
		/// </summary>
		protected List<autorizzazioni> ConvertToAutorizzazioni(IPaziente paziente)
		{
			List<autorizzazioni> righeAutorizzazioni = null;
			try
			{
				if (paziente.LivelloPrivacy != LivelloPrivacy.LivelloStd)
				{
					righeAutorizzazioni = new List<autorizzazioni>();
					autorizzazioni rigaTitolare = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "titolare"
					};
					rigaTitolare.data_upd = rigaTitolare.data_open;
					rigaTitolare.time_last = rigaTitolare.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello1)
					{
						rigaTitolare.attivata = "1";
					}
					else
					{
						rigaTitolare.attivata = "0";
					}
					DateTime? dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan eta = DateTime.Now - paziente.DataNascita.Value;
						// Adding the age span to 1 January of year 1 and taking the year minus 1
						// counts whole years: 6574 days lands on 1 January of year 19, giving 18
						// and adult; 6573 days lands on 31 December of year 18, giving 17 and
						// minor. A future birth date gives a negative span and the addition throws
						// into the catch.
						if ((new DateTime(1, 1, 1) + eta).Year - 1 < 18)
						{
							rigaTitolare.minorenne = "1";
						}
					}
					// A missing birth date therefore counts as adult, "0".
					if (string.IsNullOrEmpty(rigaTitolare.minorenne))
					{
						rigaTitolare.minorenne = "0";
					}
					righeAutorizzazioni.Add(rigaTitolare);
					// Same construction for collaboratori, active only for Livello2; each row
					// reads DateTime.Now again, so data_open can differ slightly between rows.
					autorizzazioni rigaCollaboratori = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "collaboratori"
					};
					rigaCollaboratori.data_upd = rigaCollaboratori.data_open;
					rigaCollaboratori.time_last = rigaCollaboratori.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello2)
					{
						rigaCollaboratori.attivata = "1";
					}
					else
					{
						rigaCollaboratori.attivata = "0";
					}
					dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan eta = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + eta).Year - 1 < 18)
						{
							rigaCollaboratori.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(rigaCollaboratori.minorenne))
					{
						rigaCollaboratori.minorenne = "0";
					}
					righeAutorizzazioni.Add(rigaCollaboratori);
					// Same again for esterni, active only for Livello3.
					autorizzazioni rigaEsterni = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "esterni"
					};
					rigaEsterni.data_upd = rigaEsterni.data_open;
					rigaEsterni.time_last = rigaEsterni.data_open;
					if (paziente.LivelloPrivacy == LivelloPrivacy.Livello3)
					{
						rigaEsterni.attivata = "1";
					}
					else
					{
						rigaEsterni.attivata = "0";
					}
					dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan eta = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + eta).Year - 1 < 18)
						{
							rigaEsterni.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(rigaEsterni.minorenne))
					{
						rigaEsterni.minorenne = "0";
					}
					righeAutorizzazioni.Add(rigaEsterni);
				}
				// The SOLE row is independent of LivelloPrivacy, so it can be the only row in the
				// list; integraSole reads it back by the same tipo.
				if (paziente.LivelloPrivacySole.HasValue)
				{
					if (righeAutorizzazioni == null)
					{
						righeAutorizzazioni = new List<autorizzazioni>();
					}
					autorizzazioni rigaSole = new autorizzazioni
					{
						data_open = DateTime.Now,
						codice = paziente.IdMw.IdStr,
						tipo = "SOLE_mmg_1",
						attivata = Utils.ConvertPrivacySole(paziente.LivelloPrivacySole.Value)
					};
					rigaSole.data_upd = rigaSole.data_open;
					rigaSole.time_last = rigaSole.data_open;
					DateTime? dataNascita = paziente.DataNascita;
					if (dataNascita.HasValue)
					{
						TimeSpan eta = DateTime.Now - paziente.DataNascita.Value;
						if ((new DateTime(1, 1, 1) + eta).Year - 1 < 18)
						{
							rigaSole.minorenne = "1";
						}
					}
					if (string.IsNullOrEmpty(rigaSole.minorenne))
					{
						rigaSole.minorenne = "0";
					}
					righeAutorizzazioni.Add(rigaSole);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return righeAutorizzazioni;
		}

		/// <summary>
		/// Builds the cart_profilo row (clinical history, blood group, women's data, donor flags,
		/// implants) together with a cart_virtual flag row. On any exception both halves of the
		/// pair are null, which GetIPazienteDbModel skips.
		/// </summary>
		protected KeyValuePair<cart_profilo, cart_virtual> ConvertToCartProfilo(IPaziente paziente, bool addWnoteToProblemi)
		{
			try
			{
				cart_profilo rigaProfilo = new cart_profilo();
				rigaProfilo.codice = paziente.IdMw.IdStr;
				rigaProfilo.data_open = DateTime.Now;
				rigaProfilo.data_upd = rigaProfilo.data_open;
				rigaProfilo.time_last = rigaProfilo.data_open;
				rigaProfilo.rowid = MilleBridgeUtility.getUid6();
				rigaProfilo.ora = rigaProfilo.data_open.ToString("HH:mm");
				rigaProfilo.wnote = paziente.StoriaClinica;
				rigaProfilo.pa_grsang = paziente.GruppoSanguigno;
				rigaProfilo.pa_rh = paziente.Rh;
				if (paziente.IDTitolare != null)
				{
					rigaProfilo.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente is PazienteMW)
				{
					PazienteMW pazienteMW = paziente as PazienteMW;
					if (pazienteMW.Medico != null && pazienteMW.Medico.IdMw != null)
					{
						rigaProfilo.userid = pazienteMW.Medico.IdMw.IdStr;
					}
				}
				if (paziente.EsamiDonna != null)
				{
					// Menarche and menopause ages are stored only when their text parses as an
					// integer: "12" is stored, while "12 anni" or empty leaves the column unset.
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenarca) && int.TryParse(paziente.EsamiDonna.EtaMenarca, out var etaMenarca))
					{
						rigaProfilo.pa_menarca = etaMenarca;
					}
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenopausa) && int.TryParse(paziente.EsamiDonna.EtaMenopausa, out var etaMenopausa))
					{
						rigaProfilo.pa_menop = etaMenopausa;
					}
					rigaProfilo.pa_abspo = paziente.EsamiDonna.NumeroAborti;
					rigaProfilo.pa_gravid = paziente.EsamiDonna.NumeroGravidanze;
					rigaProfilo.pa_ivg = paziente.EsamiDonna.NumeroInterruzioniVolontarieGravidanza;
				}
				rigaProfilo.nl_organi_mancanti = paziente.OrganiMancanti;
				rigaProfilo.feno = paziente.Etnicita;
				rigaProfilo.pa_rh = paziente.Rh;
				rigaProfilo.nl_emergenza_short = paziente.NoteEmergenza;
				// Donor flags are only ever written as "1"; false leaves the columns unset rather
				// than "0".
				if (paziente.IsDonatore)
				{
					rigaProfilo.nl_donatore_flag = "1";
				}
				if (paziente.IsDonatoreOrgani)
				{
					rigaProfilo.nl_donatore_org = "1";
				}
				if (paziente.CauseMenopausa.HasValue)
				{
					rigaProfilo.menopchir = Utils.CauseMenopausaToString(paziente.CauseMenopausa.Value);
				}
				// Only implant keys 1, 2 and 3 are copied; other keys are ignored.
				if (paziente.Impianti != null)
				{
					if (paziente.Impianti.ContainsKey(1))
					{
						rigaProfilo.nl_impianto1 = paziente.Impianti[1];
					}
					if (paziente.Impianti.ContainsKey(2))
					{
						rigaProfilo.nl_impianto2 = paziente.Impianti[2];
					}
					if (paziente.Impianti.ContainsKey(3))
					{
						rigaProfilo.nl_impianto3 = paziente.Impianti[3];
					}
				}
				cart_virtual rigaFlagProblemi = null;
				// This uses the five-argument CreateRowCartVirtual, so "0000009" lands in userid,
				// "NSTCABS" is the rowid and "nstcabs" the item_id. The value is "1" only when
				// wnote is non-empty and addWnoteToProblemi is true; an empty history with the
				// flag true still gives "0".
				rigaFlagProblemi = ((string.IsNullOrEmpty(rigaProfilo.wnote) | !addWnoteToProblemi) ? CreateRowCartVirtual(rigaProfilo.codice, "0000009", "NSTCABS", "nstcabs", "0") : CreateRowCartVirtual(rigaProfilo.codice, "0000009", "NSTCABS", "nstcabs", "1"));
				return new KeyValuePair<cart_profilo, cart_virtual>(rigaProfilo, rigaFlagProblemi);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_profilo, cart_virtual>(null, null);
			}
		}

		/// <summary>
		/// Builds cart_virtual rows for names, addresses and email that exceed their column length,
		/// card data, the flash marker and external identifiers. A fixed rowid from the list is
		/// written when the value needs it or when the patient already has a row with that rowid,
		/// so each existing one is rewritten, possibly with an empty value. paz.IDTitolare must not
		/// be null, as every row takes its IdStr.
		/// </summary>
		protected List<cart_virtual> SetCartVirtual(IPaziente paz)
		{
			Dictionary<string, cart_virtual> righePerRowid = new Dictionary<string, cart_virtual>();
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
			// One query finds which of these fixed rowids the patient already has.
			List<string> rowidEsistenti = getExistingCartVirtualRowid(paz.IdMw.IdStr, rowids);
			if (!string.IsNullOrEmpty(paz.Nome) || rowidEsistenti.Contains("171209N"))
			{
				// If GetLenght returns 18, a 25-character name gets a row while a 10-character
				// name gets none, unless a 171209N row already exists.
				if ((!string.IsNullOrEmpty(paz.Nome) && paz.Nome.Length > LenghtChecker.GetLenght<pazienti>("nome")) || rowidEsistenti.Contains("171209N"))
				{
					cart_virtual rigaNome = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209N", "171209N", paz.Nome);
					righePerRowid.Add("171209N", rigaNome);
				}
			}
			if (!string.IsNullOrEmpty(paz.Cognome) || rowidEsistenti.Contains("171209C"))
			{
				if ((!string.IsNullOrEmpty(paz.Cognome) && paz.Cognome.Length > LenghtChecker.GetLenght<pazienti>("cognome")) || rowidEsistenti.Contains("171209C"))
				{
					cart_virtual rigaCognome = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209C", "171209C", paz.Cognome);
					righePerRowid.Add("171209C", rigaCognome);
				}
			}
			// The flag keeps the same rowid from being added twice, which Dictionary.Add would
			// reject; with a short or missing street and an existing row, that row is rewritten
			// with the short street or an empty string.
			bool rigaLungaAggiunta = false;
			string valore = "";
			if (paz.Residenza != null && !string.IsNullOrEmpty(paz.Residenza.Via))
			{
				valore = paz.Residenza.Via;
				if (paz.Residenza.Via.Length > LenghtChecker.GetLenght<nos_002>("resid_indi"))
				{
					cart_virtual rigaResidenza = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209R", "171209R", paz.Residenza.Via);
					righePerRowid.Add("171209R", rigaResidenza);
					rigaLungaAggiunta = true;
				}
			}
			if (!rigaLungaAggiunta && rowidEsistenti.Contains("171209R"))
			{
				cart_virtual rigaResidenzaEsistente = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209R", "171209R", valore);
				righePerRowid.Add("171209R", rigaResidenzaEsistente);
			}
			rigaLungaAggiunta = false;
			valore = "";
			if (paz.Domicilio != null && !string.IsNullOrEmpty(paz.Domicilio.Via))
			{
				valore = paz.Domicilio.Via;
				if (paz.Domicilio.Via.Length > LenghtChecker.GetLenght<nos_002>("pa_ind"))
				{
					cart_virtual rigaDomicilio = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209D", "171209D", paz.Domicilio.Via);
					righePerRowid.Add("171209D", rigaDomicilio);
					rigaLungaAggiunta = true;
				}
			}
			if (!rigaLungaAggiunta && rowidEsistenti.Contains("171209D"))
			{
				cart_virtual rigaDomicilioEsistente = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209D", "171209D", valore);
				righePerRowid.Add("171209D", rigaDomicilioEsistente);
			}
			if (!string.IsNullOrEmpty(paz.Email) || rowidEsistenti.Contains("171209E"))
			{
				if ((!string.IsNullOrEmpty(paz.Email) && paz.Email.Length > LenghtChecker.GetLenght<nos_002>("email")) || rowidEsistenti.Contains("171209E"))
				{
					cart_virtual rigaEmail = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "171209E", "171209E", paz.Email);
					righePerRowid.Add("171209E", rigaEmail);
				}
			}
			// Card fields are written whenever present, regardless of length.
			if (!string.IsNullOrEmpty(paz.CodiceTesseraSanitaria) || rowidEsistenti.Contains("TMRTSSR"))
			{
				cart_virtual rigaNumeroTessera = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMRTSSR", "team_numero_tessera", paz.CodiceTesseraSanitaria);
				righePerRowid.Add("TMRTSSR", rigaNumeroTessera);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoPersonaleTessera) || rowidEsistenti.Contains("TMTVPRS"))
			{
				cart_virtual rigaIdPersonaleTessera = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMTVPRS", "team_codice_identificativo_perso", paz.IdentificativoPersonaleTessera);
				righePerRowid.Add("TMTVPRS", rigaIdPersonaleTessera);
			}
			if (!string.IsNullOrEmpty(paz.CodiceNazioneTessera) || rowidEsistenti.Contains("TMDCNZN"))
			{
				cart_virtual rigaNazioneTessera = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMDCNZN", "team_codice_nazione", paz.CodiceNazioneTessera);
				righePerRowid.Add("TMDCNZN", rigaNazioneTessera);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoIstituzioneTessera) || rowidEsistenti.Contains("TMTVSTT"))
			{
				cart_virtual rigaIdIstituzioneTessera = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMTVSTT", "team_codice_identificativo_istit", paz.IdentificativoIstituzioneTessera);
				righePerRowid.Add("TMTVSTT", rigaIdIstituzioneTessera);
			}
			// The expiry date is written as yyyy/MM/dd with the invariant culture, the exact
			// format IntegraVirtual parses back; without a date an existing row is blanked.
			if (paz.ScadenzaTesseraSantiaria.HasValue)
			{
				cart_virtual rigaScadenzaTessera = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMSCDNZ", "team_data_scadenza", paz.ScadenzaTesseraSantiaria.Value.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
				righePerRowid.Add("TMSCDNZ", rigaScadenzaTessera);
			}
			else if (rowidEsistenti.Contains("TMSCDNZ"))
			{
				cart_virtual rigaScadenzaVuota = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "TMSCDNZ", "team_data_scadenza", "");
				righePerRowid.Add("TMSCDNZ", rigaScadenzaVuota);
			}
			// The flash marker is only ever set to "1"; AVFLSH is not among the checked rowids, so
			// nothing here clears it.
			if (!string.IsNullOrEmpty(paz.Flash))
			{
				cart_virtual rigaFlash = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, "AVFLSH", "avflsh", "1");
				righePerRowid.Add("AVFLSH", rigaFlash);
			}
			if (paz.IdentificativoEsterno != null)
			{
				// Existing rowids are looked up per identifier key, so an identifier already
				// stored keeps its rowid and is overwritten rather than duplicated.
				Dictionary<string, string> rowidPerChiave = getRowidCartVirtual(paz.IdMw.IdStr, "identificativo", paz.IdentificativoEsterno.Keys.ToList(), "identificativo_privato");
				foreach (KeyValuePair<string, string> pair in paz.IdentificativoEsterno)
				{
					string nuovoId;
					if (!rowidPerChiave.ContainsKey(pair.Key))
					{
						// A new key gets a fresh id from getUid6, drawn again while it collides
						// with a rowid already collected in this call.
						do
						{
							nuovoId = MilleBridgeUtility.getUid6();
						}
						while (righePerRowid.ContainsKey(nuovoId));
					}
					else
					{
						nuovoId = rowidPerChiave[pair.Key];
					}
					// Identifier rows use virtual_id "identificativo_privato" and the key as
					// virtual_sub_id, the pair IntegraVirtual reads back into
					// IdentificativoEsterno.
					cart_virtual rigaIdentificativo = CreateRowCartVirtual(paz.IdMw.IdStr, paz.IDTitolare.IdStr, nuovoId, "identificativo", pair.Value, "identificativo_privato", pair.Key);
					righePerRowid.Add(nuovoId, rigaIdentificativo);
				}
			}
			// Null entries are dropped; an empty dictionary gives an empty list, never null.
			if (righePerRowid.Count > 0)
			{
				List<cart_virtual> righe = new List<cart_virtual>();
				foreach (KeyValuePair<string, cart_virtual> voce in righePerRowid)
				{
					if (voce.Value != null)
					{
						righe.Add(voce.Value);
					}
				}
				return righe;
			}
			return new List<cart_virtual>();
		}

		/// <summary>
		/// Fills a cart_virtual row stamped with one DateTime.Now and its HH:mm text, under the
		/// fixed virtual_id "sys_option" and sub id "sys" that IntegraVirtual filters on.
		/// </summary>
		private cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore)
		{
			cart_virtual riga = new cart_virtual();
			riga.codice = idPaz;
			DateTime now = DateTime.Now;
			riga.data_open = now;
			riga.data_upd = now;
			riga.time_last = now;
			riga.rowid = nuovoId;
			riga.ora = now.ToString("HH:mm");
			riga.userid = idMedico;
			riga.virtual_id = "sys_option";
			riga.virtual_sub_id = "sys";
			riga.item_id = item_id;
			riga.valore = valore;
			return riga;
		}

		/// <summary>
		/// Same row with a caller-chosen virtual_id and sub id; the parameter order is value, then
		/// virt_id, then sub_id.
		/// </summary>
		private cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore, string virt_id, string sub_id)
		{
			cart_virtual riga = new cart_virtual();
			riga.codice = idPaz;
			DateTime now = DateTime.Now;
			riga.data_open = now;
			riga.data_upd = now;
			riga.time_last = now;
			riga.rowid = nuovoId;
			riga.ora = now.ToString("HH:mm");
			riga.userid = idMedico;
			riga.virtual_id = virt_id;
			riga.virtual_sub_id = sub_id;
			riga.item_id = item_id;
			riga.valore = valore;
			return riga;
		}

		/// <summary>
		/// Converts one patient into all its rows and appends them to the caller's dictionary
		/// grouped by type, each row first passed through LenghtChecker.GetInsertableObject. A
		/// pazienti failure throws before anything is added; failed nos_002 or profile conversions
		/// are skipped silently. With soloPazientiNos only the pazienti and nos_002 rows are
		/// produced.
		/// </summary>
		protected Dictionary<Type, System.Collections.IList> GetIPazienteDbModel(IPaziente paziente, Dictionary<Type, System.Collections.IList> dizDbModel, bool soloPazientiNos = false)
		{
			pazienti rigaPazienti = ConvertToPazienti(paziente);
			if (rigaPazienti != null)
			{
				rigaPazienti = LenghtChecker.GetInsertableObject(rigaPazienti, true);
				AddToDictionary(dizDbModel, rigaPazienti);
			}
			else
			{
				throw new Exception("Impossibile importare il paziente");
			}
			nos_002 rigaNos = ConvertToNos002(paziente);
			if (rigaNos != null)
			{
				rigaNos = LenghtChecker.GetInsertableObject(rigaNos, true);
				AddToDictionary(dizDbModel, rigaNos);
			}
			if (!soloPazientiNos)
			{
				List<autorizzazioni> righeAutorizzazioni = ConvertToAutorizzazioni(paziente);
				if (righeAutorizzazioni != null)
				{
					foreach (autorizzazioni autorizzazione in righeAutorizzazioni)
					{
						autorizzazioni autorizzazioneInseribile = LenghtChecker.GetInsertableObject(autorizzazione, true);
						AddToDictionary(dizDbModel, autorizzazioneInseribile);
					}
				}
				KeyValuePair<cart_profilo, cart_virtual> profiloEFlag = ConvertToCartProfilo(paziente, addWnoteToProblemi: true);
				if (profiloEFlag.Key != null)
				{
					cart_profilo profiloInseribile = LenghtChecker.GetInsertableObject(profiloEFlag.Key, true);
					AddToDictionary(dizDbModel, profiloInseribile);
				}
				if (profiloEFlag.Value != null)
				{
					cart_virtual flagInseribile = LenghtChecker.GetInsertableObject(profiloEFlag.Value, true);
					AddToDictionary(dizDbModel, flagInseribile);
				}
				List<cart_virtual> righeVirtual = SetCartVirtual(paziente);
				if (righeVirtual.Count > 0)
				{
					foreach (cart_virtual rigaVirtual in righeVirtual)
					{
						cart_virtual rigaVirtualInseribile = LenghtChecker.GetInsertableObject(rigaVirtual, true);
						AddToDictionary(dizDbModel, rigaVirtualInseribile);
					}
				}
			}
			return dizDbModel;
		}

		/// <summary>
		/// Copies each owner doctor's tax code and regional code onto every patient in res whose
		/// IDTitolare matches users.userid. Patients are changed in place; those whose owner is not
		/// among the loaded users keep their values.
		/// </summary>
		protected List<IPaziente> integraUsers(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			ICriterion filtro = Restrictions.In("userid", DbType.String, ids);
			List<users> utenti = storage.LoadData<users>(filtro, (string)null);
			if (utenti != null)
			{
				foreach (users utente in utenti)
				{
					// Each user scans the whole list, so one user can update several patients.
					List<IPaziente> pazientiDelTitolare = (from u in res
						where u.IDTitolare != null && u.IDTitolare.IdStr == utente.userid
						select u).ToList();
					if (pazientiDelTitolare != null && pazientiDelTitolare.Count > 0)
					{
						foreach (IPaziente paziente in pazientiDelTitolare)
						{
							paziente.CFTitolare = utente.ut_cf;
							paziente.CodiceRegionaleTitolare = utente.codice_regionale;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Fills clinical profile fields on the patients in res from cart_profilo rows matched by
		/// code. A profile is applied only when exactly one patient has that code; otherwise a
		/// warning is logged. EsamiDonna is replaced with a new object on each match, and implants
		/// are added to any existing dictionary. Errors are logged and the list is returned as it
		/// stands.
		/// </summary>
		protected List<IPaziente> IntegraProfiloPaz(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			try
			{
				ICriterion filtro = Restrictions.In("codice", DbType.String, ids);
				List<cart_profilo> profili = storage.LoadData<cart_profilo>(filtro, (string)null);
				if (profili != null)
				{
					foreach (cart_profilo profilo in profili)
					{
						List<IPaziente> pazientiCorrispondenti = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == profilo.codice
							select u).ToList();
						if (pazientiCorrispondenti != null && pazientiCorrispondenti.Count == 1)
						{
							pazientiCorrispondenti[0].StoriaClinica = profilo.wnote;
							pazientiCorrispondenti[0].GruppoSanguigno = profilo.pa_grsang;
							pazientiCorrispondenti[0].Etnicita = profilo.feno;
							pazientiCorrispondenti[0].Rh = profilo.pa_rh;
							pazientiCorrispondenti[0].NoteEmergenza = profilo.nl_emergenza_short;
							pazientiCorrispondenti[0].EsamiDonna = new EsamiFemminili();
							pazientiCorrispondenti[0].EsamiDonna.EtaMenarca = profilo.pa_menarca.ToString();
							// A NULL column is not loaded into these numeric properties, so it reads
							// as 0 here.
							pazientiCorrispondenti[0].EsamiDonna.EtaMenopausa = profilo.pa_menop.ToString();
							pazientiCorrispondenti[0].EsamiDonna.NumeroAborti = (int)profilo.pa_abspo;
							pazientiCorrispondenti[0].EsamiDonna.NumeroGravidanze = (int)profilo.pa_gravid;
							pazientiCorrispondenti[0].EsamiDonna.NumeroInterruzioniVolontarieGravidanza = (int)profilo.pa_ivg;
							pazientiCorrispondenti[0].OrganiMancanti = profilo.nl_organi_mancanti;
							pazientiCorrispondenti[0].CauseMenopausa = Utils.StringToCauseMenopausa(profilo.menopchir);
							if (pazientiCorrispondenti[0].Impianti == null)
							{
								pazientiCorrispondenti[0].Impianti = new Dictionary<int, string>();
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto1))
							{
								pazientiCorrispondenti[0].Impianti.Add(1, profilo.nl_impianto1);
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto2))
							{
								pazientiCorrispondenti[0].Impianti.Add(2, profilo.nl_impianto2);
							}
							if (!string.IsNullOrWhiteSpace(profilo.nl_impianto3))
							{
								pazientiCorrispondenti[0].Impianti.Add(3, profilo.nl_impianto3);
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
		/// Returns toppa only when it is non-blank, normale is non-blank and longer than minLength,
		/// and toppa is longer than normale. With minLength 18, an 18-character normale is kept; a
		/// 19-character one is replaced by a 30-character toppa but kept against a toppa of 19 or
		/// fewer.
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
		/// Maps each virtual_sub_id to its rowid among the patient's rows with the given item_id
		/// and virtual_id. A null or empty sub_id list gives an empty map without a query;
		/// duplicates keep the first rowid and log an error; blank rowids are skipped; a failed
		/// query is logged and yields the map built so far.
		/// </summary>
		private Dictionary<string, string> getRowidCartVirtual(string codicePaziente, string item_id, List<string> sub_id, string virtual_id)
		{
			Dictionary<string, string> rowidPerSubId = new Dictionary<string, string>();
			if (sub_id != null && sub_id.Count != 0)
			{
				try
				{
					ICriterion filtro = Restrictions.And(Restrictions.Eq("codice", DbType.String, codicePaziente), Restrictions.Eq("virtual_id", DbType.String, virtual_id), Restrictions.Eq("item_id", DbType.String, item_id), Restrictions.In("virtual_sub_id", DbType.String, sub_id.ToList<object>()));
					List<cart_virtual> righe = Storage.LoadData<cart_virtual>(filtro, (string)null);
					if (righe != null)
					{
						foreach (cart_virtual riga in righe)
						{
							if (rowidPerSubId.ContainsKey(riga.virtual_sub_id))
							{
								logger.Error("cart_virtual- trovato duplicato per virtual_sub_id '" + riga.virtual_sub_id + "' per il paziente " + riga.codice);
							}
							else if (!string.IsNullOrWhiteSpace(riga.rowid))
							{
								rowidPerSubId.Add(riga.virtual_sub_id, riga.rowid);
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error(this, ex);
				}
			}
			return rowidPerSubId;
		}

		/// <summary>
		/// Returns which of the given rowids exist for the patient, each listed once. A blank
		/// patient code is logged and gives an empty list, as does an empty rowid list; query
		/// errors are logged and return what was collected.
		/// </summary>
		private List<string> getExistingCartVirtualRowid(string codicePaziente, List<string> rowids)
		{
			List<string> rowidEsistenti = new List<string>();
			if (string.IsNullOrWhiteSpace(codicePaziente))
			{
				logger.Error("Codice paziente vuoto - impossibile estrarre");
				return rowidEsistenti;
			}
			if (rowids == null || rowids.Count == 0)
			{
				return rowidEsistenti;
			}
			try
			{
				ICriterion filtro = Restrictions.And(Restrictions.Eq("codice", DbType.String, codicePaziente), Restrictions.In("rowid", DbType.String, rowids.ToList<object>()));
				List<cart_virtual> righe = Storage.LoadData<cart_virtual>(filtro, (string)null);
				if (righe != null)
				{
					foreach (cart_virtual riga in righe)
					{
						if (rowidEsistenti.Contains(riga.rowid))
						{
							logger.Error("cart_virtual- trovato duplicato per rowids '" + riga.rowid + "' per il paziente " + riga.codice);
						}
						else if (!string.IsNullOrWhiteSpace(riga.rowid))
						{
							rowidEsistenti.Add(riga.rowid);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
			}
			return rowidEsistenti;
		}

		/// <summary>
		/// Applies cart_virtual rows back onto the patients in res: external identifiers, long
		/// names, addresses and email, and card data. Each row is applied only when exactly one
		/// patient has its code; other rows are logged and skipped.
		/// </summary>
		protected List<IPaziente> IntegraVirtual(List<IPaziente> res, List<object> ids, MilleDbStorage storage)
		{
			try
			{
				ICriterion filtroPazienti = Restrictions.In("codice", DbType.String, ids);
				List<object> itemIdTessera = new List<object>
				{
					"team_codice_nazione",
					"team_codice_identificativo_istit",
					"team_codice_identificativo_perso",
					"team_data_scadenza",
					"team_numero_tessera"
				};
				// Selects sys_option/sys rows whose item_id starts with 171209 or is one of the
				// card items; the prefix covers the 171209 rows SetCartVirtual writes, where
				// item_id equals the rowid. Any identificativo_privato row is accepted as well.
				ICriterion filtroOpzioniSys = Restrictions.Eq("virtual_id", DbType.String, "sys_option").And(Restrictions.Eq("virtual_sub_id", DbType.String, "sys").And(Restrictions.Like("item_id", "171209%").Or(Restrictions.In("item_id", DbType.String, itemIdTessera))));
				ICriterion filtroIdentificativi = Restrictions.Eq("virtual_id", DbType.String, "identificativo_privato");
				ICriterion filtroTipoRiga = Restrictions.Or(filtroOpzioniSys, filtroIdentificativi);
				ICriterion filtro = Restrictions.And(filtroPazienti, filtroTipoRiga);
				List<cart_virtual> righe = storage.LoadData<cart_virtual>(filtro, (string)null);
				if (righe != null)
				{
					foreach (cart_virtual virtuale in righe)
					{
						List<IPaziente> pazientiCorrispondenti = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == virtuale.codice
							select u).ToList();
						if (pazientiCorrispondenti == null || pazientiCorrispondenti.Count != 1)
						{
							logger.Warn("cart_virtual " + virtuale.rowid + " non associata");
							continue;
						}
						if (virtuale.item_id == "identificativo")
						{
							if (pazientiCorrispondenti[0].IdentificativoEsterno == null)
							{
								pazientiCorrispondenti[0].IdentificativoEsterno = new Dictionary<string, string>();
							}
							// The first identifier for a key wins; later duplicates are logged.
							if (!pazientiCorrispondenti[0].IdentificativoEsterno.ContainsKey(virtuale.virtual_sub_id.ToString()))
							{
								pazientiCorrispondenti[0].IdentificativoEsterno.Add(virtuale.virtual_sub_id.ToString(), virtuale.valore.ToString());
							}
							else
							{
								logger.Error("Trovato identificativo duplicato sul paziente '" + pazientiCorrispondenti[0].IdMw.IdStr + "' con chiave '" + virtuale.virtual_sub_id + "'");
							}
							continue;
						}
						if (virtuale.item_id == "171209R")
						{
							if (pazientiCorrispondenti[0].Residenza == null)
							{
								pazientiCorrispondenti[0].Residenza = new Indirizzo();
							}
							// The stored long street replaces the current one only when the
							// current one is longer than 23 characters; a street of 23 or fewer is
							// kept.
							pazientiCorrispondenti[0].Residenza.Via = chooseValue(pazientiCorrispondenti[0].Residenza.Via, virtuale.valore, 23);
							continue;
						}
						if (virtuale.item_id == "171209D")
						{
							if (pazientiCorrispondenti[0].Domicilio == null)
							{
								pazientiCorrispondenti[0].Domicilio = new Indirizzo();
							}
							pazientiCorrispondenti[0].Domicilio.Via = chooseValue(pazientiCorrispondenti[0].Domicilio.Via, virtuale.valore, 23);
							continue;
						}
						if (virtuale.item_id == "171209E")
						{
							// Email is patched only when the patient already has one, and
							// chooseValue keeps it unless it is longer than 38 characters.
							if (!string.IsNullOrEmpty(pazientiCorrispondenti[0].Email))
							{
								pazientiCorrispondenti[0].Email = chooseValue(pazientiCorrispondenti[0].Email, virtuale.valore, 38);
							}
							continue;
						}
						if (virtuale.item_id == "171209C")
						{
							pazientiCorrispondenti[0].Cognome = chooseValue(pazientiCorrispondenti[0].Cognome, virtuale.valore, 28);
							continue;
						}
						if (virtuale.item_id == "171209N")
						{
							pazientiCorrispondenti[0].Nome = chooseValue(pazientiCorrispondenti[0].Nome, virtuale.valore, 18);
							continue;
						}
						if (virtuale.item_id == "team_numero_tessera")
						{
							pazientiCorrispondenti[0].CodiceTesseraSanitaria = virtuale.valore;
							continue;
						}
						// An empty or unparsable expiry is ignored, leaving the property as it
						// was.
						if (virtuale.item_id == "team_data_scadenza")
						{
							if (string.IsNullOrEmpty(virtuale.valore))
							{
								continue;
							}
							try
							{
								pazientiCorrispondenti[0].ScadenzaTesseraSantiaria = DateTime.ParseExact(virtuale.valore, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
							}
							catch
							{
							}
							continue;
						}
						if (virtuale.item_id == "team_codice_identificativo_perso")
						{
							pazientiCorrispondenti[0].IdentificativoPersonaleTessera = virtuale.valore;
							continue;
						}
						if (virtuale.item_id == "team_codice_identificativo_istit")
						{
							pazientiCorrispondenti[0].IdentificativoIstituzioneTessera = virtuale.valore;
							continue;
						}
						// Both spellings of the country item are accepted.
						if (virtuale.item_id == "teamCodiceNazione" || virtuale.item_id == "team_codice_nazione")
						{
							pazientiCorrispondenti[0].CodiceNazioneTessera = virtuale.valore;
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
		/// Sets DettaglioConvenzione from exemption rows whose cod_ese starts with a literal
		/// underscore; the backslash escapes the LIKE wildcard, and Substring(1) drops that
		/// underscore before conversion, so "_AB" becomes "AB". Several such rows for one patient
		/// leave the last one loaded.
		/// </summary>
		protected List<IPaziente> integraPazEse(List<IPaziente> res, List<object> ids, MilleDbStorage storag)
		{
			try
			{
				ICriterion filtro = Restrictions.In("codice", DbType.String, ids).And(Restrictions.Like("cod_ese", "\\_%"));
				List<cart_paz_ese> righeEsenzione = storag.LoadData<cart_paz_ese>(filtro, (string)null);
				if (righeEsenzione != null)
				{
					foreach (cart_paz_ese esenzione in righeEsenzione)
					{
						List<IPaziente> pazientiCorrispondenti = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == esenzione.codice
							select u).ToList();
						if (pazientiCorrispondenti != null && pazientiCorrispondenti.Count == 1 && !string.IsNullOrWhiteSpace(esenzione.cod_ese))
						{
							pazientiCorrispondenti[0].DettaglioConvenzione = Utils.ConvertTipoAssistito(esenzione.cod_ese.Substring(1));
						}
						else
						{
							logger.Warn("cart_paz_ese " + esenzione.rowid + " non associata");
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
		/// Reads back the SOLE_mmg_1 consent row written by ConvertToAutorizzazioni and converts
		/// its attivata value into LivelloPrivacySole; several rows for one patient leave the last
		/// one loaded.
		/// </summary>
		protected List<IPaziente> integraSole(List<IPaziente> res, List<object> ids, MilleDbStorage storag)
		{
			try
			{
				ICriterion filtro = Restrictions.In("codice", DbType.String, ids).And(Restrictions.Eq("tipo", DbType.String, "SOLE_mmg_1"));
				List<autorizzazioni> consensi = storag.LoadData<autorizzazioni>(filtro, (string)null);
				if (consensi != null)
				{
					foreach (autorizzazioni consenso in consensi)
					{
						List<IPaziente> pazientiCorrispondenti = (from u in res
							where u.IdMw != null && u.IdMw.IdStr == consenso.codice
							select u).ToList();
						if (pazientiCorrispondenti != null && pazientiCorrispondenti.Count == 1)
						{
							pazientiCorrispondenti[0].LivelloPrivacySole = Utils.ConvertPrivacySole(consenso.attivata);
						}
						else
						{
							logger.Warn("autorizzazioni non associata per paziente " + consenso.codice);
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
