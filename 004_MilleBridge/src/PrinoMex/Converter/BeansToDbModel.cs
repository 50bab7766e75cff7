/*
 * Translates one patient bean (PazienteMW) and its clinical collections into row objects for the
 * target database tables, grouped as a list of per-table lists. Traduci drives the work: it can
 * resolve the patient's holder user, builds the pazienti, nos_002 and famiglie rows, then sends
 * each bean collection through the matching ConvertTo method and passes most results through
 * milleLunghezze.GetInsertableObject before collecting them. Most converters catch their own
 * exceptions, log them through log4net and return null or a null pair, which Traduci skips; a
 * missing pazienti row, a required holder that cannot be found, or an exception escaping a
 * converter makes Traduci return null. The instance caches looked-up users across calls and
 * creates its user adapter on first use. ConvertToFamiglie can also write to the database through
 * the family adapter while the rows are still being built.
 */
using Beans;
using Beans.Abstract;
using Beans.Interface;
using log4net;
using PrinoMex.Adapter;
using PrinoMex.Adapter.Interface;
using PrinoMex.DBModel;
using System;
using System.Collections.Generic;
using Utility;

namespace PrinoMex.Converter
{
	/// <summary>
	/// One instance can translate several patients in turn; the titolari cache and the lazily built
	/// user adapter then carry over between calls.
	/// </summary>
	public class BeansToDbModel
	{
		/// <summary>
		/// Connection parameters shared by the family adapter, the user adapter and the length
		/// helpers, so every lookup and length check goes to the same database.
		/// </summary>
		private DBConnectionParams _paramDbMillewin;
		private log4net.ILog logger;
		/// <summary>
		/// Used only by ConvertToFamiglie, which both reads families and can update a family's head
		/// directly.
		/// </summary>
		private IFamigliaAdapter<Famiglia> familyAdapter;
		/// <summary>
		/// Stays null until GetTitolare first needs it, so converters that never resolve a holder
		/// do not open a user adapter.
		/// </summary>
		IUserAdapter<IUser> adaptUser;
		/// <summary>
		/// Length helper whose GetInsertableObject is applied to most rows before they enter the
		/// result lists.
		/// </summary>
		MilleModelLenght milleLunghezze;
		/// <summary>
		/// Holder cache keyed by a user id string or by a fiscal code. A lookup that returns null
		/// is stored too, so a repeated miss for the same key skips the adapter call and yields
		/// null again.
		/// </summary>
		Dictionary<string, IUser> titolari;

		/// <summary>
		/// The parameters are derived once from the configured connection string; Initialize then
		/// builds every helper from them.
		/// </summary>
		public BeansToDbModel()
		{
			_paramDbMillewin = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
			Initialize();
		}

		/// <summary>
		/// Lets the caller supply parameters directly; Initialize must still run after the field is
		/// set because the adapters read it.
		/// </summary>
		public BeansToDbModel(DBConnectionParams _param)
		{
			_paramDbMillewin = _param;
			Initialize();
		}

		/// <summary>
		/// Order matters: _paramDbMillewin must already be assigned, since both helpers created
		/// here are built from it.
		/// </summary>
		private void Initialize()
		{
			logger = LogManager.GetLogger(typeof(BeansToDbModel));
			familyAdapter = new FamigliaAdapter(_paramDbMillewin);
			milleLunghezze = new MilleModelLenght(_paramDbMillewin);
			titolari = new Dictionary<string, IUser>();
		}

		/// <summary>
		/// Resolves the holder in three steps, each tried only while the result is still null: the
		/// doctor's IdMw.IdStr through GetUserFromId, then the doctor's CodiceFiscale through
		/// GetUserFromCF, then the patient's CFTitolare through GetUserFromCF. Every key is looked
		/// up in titolari first. Example: the doctor's id is known to the cache as a miss, so the
		/// cached null is returned and the doctor's fiscal code is tried next.
		/// </summary>
		IUser GetTitolare(PazienteMW paziente)
		{
			if (adaptUser == null)
				adaptUser = new UserAdapter(_paramDbMillewin);

			IUser titolare = null;
			try
			{
				if (paziente.Medico != null)
				{
					if (paziente.Medico.IdMw != null)
					{
						if (!string.IsNullOrEmpty(paziente.Medico.IdMw.IdStr))
						{
							// ContainsKey treats a cached null as a hit, so a known miss falls
							// through to the next key without another adapter call.
							if (titolari.ContainsKey(paziente.Medico.IdMw.IdStr))
								titolare = titolari[paziente.Medico.IdMw.IdStr];
							else
							{
								titolare = adaptUser.GetUserFromId(paziente.Medico.IdMw.IdStr);
								titolari.Add(paziente.Medico.IdMw.IdStr, titolare);
							}
						}
					}

					if (titolare == null)
					{
						if (!string.IsNullOrEmpty(paziente.Medico.CodiceFiscale))
						{
							if (titolari.ContainsKey(paziente.Medico.CodiceFiscale))
								titolare = titolari[paziente.Medico.CodiceFiscale];
							else
							{
								titolare = adaptUser.GetUserFromCF(paziente.Medico.CodiceFiscale);
								titolari.Add(paziente.Medico.CodiceFiscale, titolare);
							}
						}
					}
				}
				// Also reached when the patient has no Medico at all, making CFTitolare the only
				// source in that case.
				if (titolare == null)
				{
					if (!string.IsNullOrEmpty(paziente.CFTitolare))
					{
						if (titolari.ContainsKey(paziente.CFTitolare))
							titolare = titolari[paziente.CFTitolare];
						else
						{
							titolare = adaptUser.GetUserFromCF(paziente.CFTitolare);
							titolari.Add(paziente.CFTitolare, titolare);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Adapter errors are logged and swallowed; the caller sees whatever was found so
				// far, possibly null, which Traduci turns into an abort when the holder check is
				// on.
				logger.Error(this, ex);
			}
			return titolare;
		}

		/// <summary>
		/// Shortcut that requires the holder to be found whenever the patient names one.
		/// </summary>
		public List<object> Traduci(PazienteMW paziente)
		{
			return Traduci(paziente, true);
		}

		/// <summary>
		/// Returns per-table lists in this order: pazienti, famiglie (only when a family row was
		/// built), nos_002, profilo, accert, mlocal, problemi, pazpbl, paz_ese, press, incent,
		/// terap, vaccini, descriz, certif, impegnative, righe impegnative, immagini, intoll,
		/// consig, riabil, concessioni pip, visite, scadenze, virtual. Because famiglie can be
		/// missing, the index of every later list depends on whether a family row exists. Any
		/// exception that reaches the outer catch makes the method return null.
		/// </summary>
		public List<object> Traduci(PazienteMW paziente, bool checkTitolare)
		{
			List<object> retVal = null;
			try
			{
				List<cart_accert> accert_model = new List<cart_accert>();
				List<cart_certif> certif_model = new List<cart_certif>();
				List<cart_concessioni_pip> concPip_model = new List<cart_concessioni_pip>();
				List<cart_consig> consig_model = new List<cart_consig>();
				List<cart_descriz> descriz_model = new List<cart_descriz>();
				List<cart_immagini> immagini_model = new List<cart_immagini>();
				List<cart_impegnative> impegnative_model = new List<cart_impegnative>();
				List<cart_incent> incent_model = new List<cart_incent>();
				List<cart_intoll> intoll_model = new List<cart_intoll>();
				List<cart_mlocal> mlocal_model = new List<cart_mlocal>();
				List<cart_paz_ese> pazEsenzioni_model = new List<cart_paz_ese>();
				List<cart_pazpbl> pazProblemi_model = new List<cart_pazpbl>();
				List<cart_press> pressioni_model = new List<cart_press>();
				List<cart_problemi> problemi_model = new List<cart_problemi>();
				List<cart_profilo> profilo_model = new List<cart_profilo>();
				List<cart_riabil> riabil_model = new List<cart_riabil>();
				List<cart_righe_impegnative> righeImpegnative_model = new List<cart_righe_impegnative>();
				List<cart_scadenze> scadenze_model = new List<cart_scadenze>();
				List<cart_terap> terap_model = new List<cart_terap>();
				List<cart_vaccini> vaccini_model = new List<cart_vaccini>();
				List<cart_virtual> virtual_model = new List<cart_virtual>();
				List<cart_visite> visite_model = new List<cart_visite>();
				List<famiglie> famiglie_model = new List<famiglie>();
				List<nos_002> nos002_model = new List<nos_002>();
				List<pazienti> pazienti_model = new List<pazienti>();
				IUser titolare = null;



				// The check applies only when the patient names a doctor or a CFTitolare; with
				// neither, titolare stays null and later defaults fall back to pazienti.userid.
				if (checkTitolare)
				{
					if (paziente.Medico != null || !string.IsNullOrEmpty(paziente.CFTitolare))
					{
						titolare = GetTitolare(paziente);
						// Throwing here lands in the outer catch, so the caller receives null
						// rather than a partial set of rows.
						if (titolare == null)
							throw new Exception("Titolare non trovato nel database Millewin");
					}
				}

				// controllo assenza paziente
				pazienti pazienti = ConvertToPazienti(paziente);
				// ConvertToPazienti returns null only when it caught an exception, for example a
				// patient without IdMw, and that ends the translation.
				if (pazienti != null)
				{
					// aggiorno le lunghezze per il controllo del troncamento
					pazienti = milleLunghezze.GetInsertableObject(pazienti, true);
					pazienti_model.Add(pazienti);
				}
				else
					throw new Exception("Impossibile importare il paziente");
				nos_002 nos002 = ConvertToNos002(paziente);
				if (nos002 != null)
				{
					// aggiorno le lunghezze per il controllo del troncamento
					nos002 = milleLunghezze.GetInsertableObject(nos002, true);
				}
				// ConvertToFamiglie yields null when the patient has no family id, when the family
				// already exists in the database, or on error; in those cases no famiglie list is
				// added to the result.
				famiglie famiglie = ConvertToFamiglie(paziente);
				if (famiglie != null)
				{
					// aggiorno le lunghezze per il controllo del troncamento
					famiglie = milleLunghezze.GetInsertableObject(famiglie, true);
				}
				// Passing true makes the profile's companion virtual row carry "1" when the
				// clinical history text is non-empty. That virtual row is added without
				// GetInsertableObject, unlike the profile row itself.
				KeyValuePair<cart_profilo, cart_virtual> profo = ConvertToCartProfilo(paziente, true);
				if (profo.Key != null)
					profilo_model.Add(milleLunghezze.GetInsertableObject(profo.Key, true));
				if (profo.Value != null)
					virtual_model.Add(profo.Value);
				// Each problem gives one cart_pazpbl row plus its aggregated cart_problemi rows; a
				// failed conversion returns a null pair and contributes nothing, and null entries
				// inside the aggregated list are skipped.
				if (paziente.Problemi != null)
				{
					foreach (Beans.Problema problemaPm in paziente.Problemi)
					{
						KeyValuePair<cart_pazpbl, List<cart_problemi>> pbl = ConvertToCart_PazPbl_Problemi(problemaPm);
						if (pbl.Key != null)
						{
							pazProblemi_model.Add(milleLunghezze.GetInsertableObject(pbl.Key, true));
						}
						if (pbl.Value != null)
						{
							if (pbl.Value.Count > 0)
							{
								foreach (cart_problemi problem in pbl.Value)
								{
									if (problem != null)
										problemi_model.Add(milleLunghezze.GetInsertableObject(problem, true));
								}
							}
						}
					}
				}
				// Every translated patient ends up with the two default problems, pb_code "01"
				// Varie and "02" Procedure di prevenzione, unless the converted problems already
				// contain them. Example: a patient with one problem coded "05" gets three
				// cart_pazpbl rows. These default rows do not pass through GetInsertableObject,
				// and their user id is the holder's id or, without a holder, pazienti.userid.
				if (!ContainsProblemaVarie(pazProblemi_model))
					pazProblemi_model.Add(AddProblemaVarie(pazienti.codice, titolare != null ? titolare.IdMw.IdStr : pazienti.userid));
				if (!ContainsProblemaProcedurePrevenzione(pazProblemi_model))
					pazProblemi_model.Add(AddProblemaProcedurePrevenzione(pazienti.codice, titolare != null ? titolare.IdMw.IdStr : pazienti.userid));
				if (paziente.Esenzioni != null)
				{
					foreach (Esenzione esenzioneOk in paziente.Esenzioni)
					{
						cart_paz_ese pazEsenzione_model = ConvertToCartEsenzioni(esenzioneOk);
						if (pazEsenzione_model != null)
							pazEsenzioni_model.Add(milleLunghezze.GetInsertableObject(pazEsenzione_model, true));
					}
				}

				// Separate try block: a failure while building the convention exemption, such as a
				// patient without Medico or IdMw, is logged and the rest of the translation
				// continues. The sigla gets a leading underscore, so "IS" becomes "_IS", which is
				// the form GetEsenzioneConvenzione compares against.
				try
				{
					if (paziente.DettaglioConvenzione.HasValue)
					{
						string sigla = Utils.TipoAssistitoToString(paziente.DettaglioConvenzione);
						if (!string.IsNullOrEmpty(sigla))
						{
							pazEsenzioni_model.Add(milleLunghezze.GetInsertableObject(GetEsenzioneConvenzione(paziente.IdMw.IdStr, paziente.Medico.IdMw.IdStr, "_" + sigla), true));
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex);
				}


				if (paziente.Pressioni != null)
				{
					foreach (MisurePressione mp in paziente.Pressioni)
					{
						cart_press pressioniConv = ConvertToCartPressioni(mp);
						if (pressioniConv != null)
							pressioni_model.Add(milleLunghezze.GetInsertableObject(pressioniConv, true));
					}
				}
				// Accertamenti and glicemia readings use the IAccertamento overload, which can
				// also append extension rows; height, BMI and weight readings use their own
				// overloads that fill fixed descriptive codes.
				if (paziente.Accertamenti != null)
				{
					foreach (Accertamento acc in paziente.Accertamenti)
					{
						// Lab exams with extra data also append cart_mlocal rows to mlocal_model
						// through this call; mlocal_model follows accert_model in the returned list.
						cart_accert acc_model = ConvertToCartAccert(acc, mlocal_model);
						if (acc_model != null)
							accert_model.Add(milleLunghezze.GetInsertableObject(acc_model, true));
					}
				}
				if (paziente.RilevazioniAltezza != null)
				{
					foreach (Altezza alt in paziente.RilevazioniAltezza)
					{
						cart_accert item = ConvertToCartAccert(alt);
						if (item != null)
							accert_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.RilevazioniBMI != null)
				{
					foreach (BMI bmi in paziente.RilevazioniBMI)
					{
						cart_accert item = ConvertToCartAccert(bmi);
						if (item != null)
							accert_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.RilevazioniPeso != null)
				{
					foreach (Peso p in paziente.RilevazioniPeso)
					{
						cart_accert item = ConvertToCartAccert(p);
						if (item != null)
							accert_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				// Glicemia goes through the same overload as Accertamenti, so a reading with extra
				// data also adds a cart_mlocal row to mlocal_model.
				if (paziente.RilevazioniGlicemia != null)
				{
					foreach (Glicemia acc in paziente.RilevazioniGlicemia)
					{
						cart_accert acc_model = ConvertToCartAccert(acc, mlocal_model);
						if (acc_model != null)
							accert_model.Add(milleLunghezze.GetInsertableObject(acc_model, true));
					}
				}
				// Each incentive service gives a cart_incent row and up to two cart_virtual rows
				// (state and executor); these virtual rows are passed through GetInsertableObject
				// before joining virtual_model.
				if (paziente.PrestazioniIncentivanti != null)
				{
					foreach (PPIP visita in paziente.PrestazioniIncentivanti)
					{
						KeyValuePair<cart_incent, List<cart_virtual>> kInc_cVirt = ConvertToCartIncent(visita);
						if (kInc_cVirt.Key != null)
							incent_model.Add(milleLunghezze.GetInsertableObject(kInc_cVirt.Key, true));
						if (kInc_cVirt.Value != null)
							foreach (cart_virtual item in kInc_cVirt.Value)
								virtual_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Terapie != null)
				{
					foreach (Terapia t in paziente.Terapie)
					{
						cart_terap item = ConvertToCartTerap(t);
						if (item != null)
							terap_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				// The vaccine's optional virtual row, recording the responsible doctor, is added
				// to virtual_model without length adjustment.
				if (paziente.Vaccini != null)
				{
					foreach (Vaccino vac in paziente.Vaccini)
					{
						KeyValuePair<cart_vaccini, cart_virtual> kV_cVirt = ConvertToCartVaccini(vac);
						if (kV_cVirt.Key != null)
							vaccini_model.Add(milleLunghezze.GetInsertableObject(kV_cVirt.Key, true));
						if (kV_cVirt.Value != null)
							virtual_model.Add(kV_cVirt.Value);
					}
				}
				if (paziente.Descrizioni != null)
				{
					foreach (SOVP sovp in paziente.Descrizioni)
					{
						cart_descriz item = ConvertToCartDescriz(sovp);
						if (item != null)
							descriz_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Certificati != null)
				{
					foreach (Certificato cert in paziente.Certificati)
					{
						cart_certif item = ConvertToCartCertif(cert);
						if (item != null)
							certif_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Richieste != null)
				{
					foreach (Richiesta rich in paziente.Richieste)
					{
						cart_riabil item = ConvertToCartRiabil(rich);
						if (item != null)
							riabil_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				// Detail rows are collected only when the header row exists; for an impegnativa
				// not marked Modified the header is null, so its detail rows are dropped even if
				// some of them were converted.
				if (paziente.Impegnative != null)
				{
					foreach (Impegnativa imp in paziente.Impegnative)
					{
						KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> kI_lRI = ConvertToCartImpegnative(imp);
						if (kI_lRI.Key != null)
						{
							impegnative_model.Add(milleLunghezze.GetInsertableObject(kI_lRI.Key, true));
							if (kI_lRI.Value != null)
							{
								if (kI_lRI.Value.Count > 0)
								{
									foreach (cart_righe_impegnative ri in kI_lRI.Value)
										righeImpegnative_model.Add(milleLunghezze.GetInsertableObject(ri, true));
								}
							}
						}
					}
				}
				if (paziente.Allegati != null)
				{
					foreach (Allegato all in paziente.Allegati)
					{
						cart_immagini item = ConvertToCartImmagini(all);
						if (item != null)
							immagini_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Intolleranze != null)
				{
					foreach (Intolleranza interol in paziente.Intolleranze)
					{
						cart_intoll item = ConvertToCartIntolleranze(interol);
						if (item != null)
							intoll_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Consigli != null)
				{
					foreach (Consiglio cons in paziente.Consigli)
					{
						cart_consig item = ConvertToCartConsig(cons);
						if (item != null)
							consig_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				// A treatment plan adds both a concession row and a cart_scadenze row; registries
				// and concessions below feed the same concPip_model list.
				if (paziente.PianiTerapeutici != null)
				{
					foreach (PianoTerapeutico pt in paziente.PianiTerapeutici)
					{
						KeyValuePair<cart_concessioni_pip, cart_scadenze> kCPip_cScad = ConvertToCartConcessioniPip(pt);
						if (kCPip_cScad.Key != null)
							concPip_model.Add(milleLunghezze.GetInsertableObject(kCPip_cScad.Key, true));
						if (kCPip_cScad.Value != null)
							scadenze_model.Add(milleLunghezze.GetInsertableObject(kCPip_cScad.Value, true));
					}
				}
				if (paziente.Registri != null)
				{
					foreach (Registro reg in paziente.Registri)
					{
						cart_concessioni_pip item = ConvertToCartConcessioniPip(reg);
						if (item != null)
							concPip_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Concessioni != null)
				{
					foreach (Concessione conc in paziente.Concessioni)
					{
						cart_concessioni_pip item = ConvertToCartConcessioniPip(conc);
						if (item != null)
							concPip_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}
				if (paziente.Visite != null)
				{
					foreach (Visita vis in paziente.Visite)
					{
						cart_visite item = ConvertToCartVisite(vis);
						if (item != null)
							visite_model.Add(milleLunghezze.GetInsertableObject(item, true));
					}
				}

				// The result is assembled only after every conversion above has run, so an
				// exception before this point leaves retVal null.
				retVal = new List<object>();
				retVal.Add(pazienti_model);
				if (famiglie != null)
				{
					famiglie_model.Add(famiglie);
					retVal.Add(famiglie_model);
				}
				else
					logger.Warn("Skipped inserimento famiglia");
				nos002_model.Add(nos002);
				retVal.Add(nos002_model);
				retVal.Add(profilo_model);
				retVal.Add(accert_model);
				retVal.Add(mlocal_model);
				retVal.Add(problemi_model);
				retVal.Add(pazProblemi_model);
				retVal.Add(pazEsenzioni_model);
				retVal.Add(pressioni_model);
				retVal.Add(incent_model);
				retVal.Add(terap_model);
				retVal.Add(vaccini_model);
				retVal.Add(descriz_model);
				retVal.Add(certif_model);
				retVal.Add(impegnative_model);
				retVal.Add(righeImpegnative_model);
				retVal.Add(immagini_model);
				retVal.Add(intoll_model);
				retVal.Add(consig_model);
				retVal.Add(riabil_model);
				retVal.Add(concPip_model);
				retVal.Add(visite_model);
				retVal.Add(scadenze_model);


				// SetCartVirtual returns null when it has nothing to add; its rows, for overlong
				// fields and health card data, join virtual_model so they appear in the last list
				// of the result.
				List<cart_virtual> itemVirtualSingle = SetCartVirtual(paziente);
				if (itemVirtualSingle != null)
				{
					if (itemVirtualSingle.Count > 0)
						virtual_model.AddRange(itemVirtualSingle);
				}
				if (virtual_model != null)
					retVal.Add(virtual_model);
			}
			catch (Exception ex)
			{
				// Any exception reaching here discards all converted rows, including those built
				// before the failure.
				logger.Error(this, ex);
				retVal = null;
			}
			return retVal;
		}

		/// <summary>
		/// Maps an exam onto cart_accert. data_open and ora come from the first available of
		/// DataRegistrazione, DataRichiesta, DataEsecuzione, falling back to the current time; ora
		/// is that moment as HH:mm, e.g. 14:05 gives "14:05". Nullable flags become "1"/"0" only
		/// when set. When the exam carries quantities, cycle data, a note, the Pngla flag or an
		/// extra code, a cart_mlocal row is appended to extension_model as a side effect.
		/// </summary>
		public cart_accert ConvertToCartAccert(IAccertamento accertamento, List<cart_mlocal> extension_model)
		{
			try
			{
				cart_accert cAcc = new cart_accert();
				cAcc.ac_code = accertamento.CodiceAccertamento;
				cAcc.ac_des = accertamento.Nome;
				cAcc.ac_mem = accertamento.Risultato;
				cAcc.ac_norma = accertamento.ValoreNormale;
				cAcc.ac_nt_code = accertamento.CodiceAccertamentoNomenclatore;
				cAcc.ac_nt_fonte = accertamento.FonteNomenclatore;
				cAcc.ac_out = accertamento.CodiceMwRisultatoFuoriNorma;
				cAcc.ac_prezzo = accertamento.CodiceGiustificativo;
				cAcc.ac_prn = accertamento.Associabilita;
				if (accertamento.InEvidenza.HasValue)
					cAcc.ac_query = accertamento.InEvidenza.Value ? "1" : "0";
				// A zero or negative count leaves ac_ripe at its default.
				if (accertamento.NumPrestazioni > 0)
					cAcc.ac_ripe = accertamento.NumPrestazioni;
				cAcc.ac_tipo = accertamento.BrancaIniziale;
				cAcc.ac_um = accertamento.AcUm;
				cAcc.ac_val = accertamento.ValoreBreve;
				if (accertamento.EsenzioneApplicata != null)
				{
					cAcc.cod_ese = accertamento.EsenzioneApplicata.Codice;
					cAcc.num_ese = accertamento.EsenzioneApplicata.Numero;
					cAcc.ac_ese = accertamento.EsenzioneApplicata.Sigla;
				}
				if (accertamento.IdPazienteMw != null)
					cAcc.codice = accertamento.IdPazienteMw.IdStr;
				if (accertamento.Codificato.HasValue)
					cAcc.codificato = accertamento.Codificato.Value ? "1" : "0";
				if (accertamento.DataRegistrazione.HasValue)
				{
					cAcc.data_open = accertamento.DataRegistrazione.Value;
					cAcc.ora = accertamento.DataRegistrazione.Value.ToString("HH:mm");
				}
				else if (accertamento.DataRichiesta.HasValue)
				{
					cAcc.data_open = accertamento.DataRichiesta.Value;
					cAcc.ora = accertamento.DataRichiesta.Value.ToString("HH:mm");
				}
				else if (accertamento.DataEsecuzione.HasValue)
				{
					cAcc.data_open = accertamento.DataEsecuzione.Value;
					cAcc.ora = accertamento.DataEsecuzione.Value.ToString("HH:mm");
				}
				else
				{
					cAcc.data_open = DateTime.Now;
					cAcc.ora = cAcc.data_open.ToString("HH:mm");
				}
				// Without an update date both data_upd and time_last take the same current time,
				// so they stay equal.
				if (accertamento.DataAggiornamento.HasValue)
				{
					cAcc.data_upd = accertamento.DataAggiornamento.Value;
					cAcc.time_last = accertamento.DataAggiornamento.Value;
				}
				else
				{
					cAcc.data_upd = DateTime.Now;
					cAcc.time_last = cAcc.data_upd;
				}
				if (accertamento.DataRichiesta.HasValue)
					cAcc.data_richiesta = accertamento.DataRichiesta.Value;
				decimal cost;
				// Parsed with the current culture; a null or unparsable price leaves euro unset
				// instead of failing the row.
				if (decimal.TryParse(accertamento.Prezzo, out cost))
					cAcc.euro = cost;
				cAcc.indotto = accertamento.OrigineSpesa;
				cAcc.pb_code = accertamento.IdProblema;
				// RigaId takes precedence over Id; ConvertAccertamentoToCartMlocal uses the same
				// precedence for ref_rowid, so the extension row points at this row's rowid.
				if (!string.IsNullOrEmpty(accertamento.RigaId))
					cAcc.rowid = accertamento.RigaId;
				else
					cAcc.rowid = accertamento.Id;
				cAcc.rowid_master = accertamento.IdAccertamentoPadre;
				if (accertamento.Stampato.HasValue)
					cAcc.stampato = accertamento.Stampato.Value ? "1" : "0";
				cAcc.ur_pb_id = accertamento.RowidProblemaOriginale;
				if (accertamento.IdMedico != null)
					cAcc.userid = accertamento.IdMedico.IdStr;
				// Any one of these six conditions is enough to create the extension row. An
				// exception inside that call, for example a null IdMedico, makes this method
				// return null and the exam is dropped.
				if (accertamento.Quantita > 0 || accertamento.MaxCiclo > 0 || !string.IsNullOrEmpty(accertamento.CicloGruppo) || !string.IsNullOrEmpty(accertamento.Nota) || accertamento.IsPngla || !string.IsNullOrEmpty(accertamento.CodiceAggiuntivo))
				{
					ConvertAccertamentoToCartMlocal(accertamento, extension_model);
				}
				return cAcc;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Height reading mapped to an exam row with fixed description, type, print and code
		/// values. data_open falls back to now and ora is derived after that fallback. IdMedico is
		/// dereferenced without a check, so a reading without a doctor is logged and returns null.
		/// </summary>
		public cart_accert ConvertToCartAccert(Altezza alt)
		{
			try
			{
				cart_accert cAcc = new cart_accert();
				cAcc.rowid = alt.Id;
				cAcc.ac_val = alt.Valore;
				if (alt.DataEsecuzione.HasValue)
					cAcc.data_open = alt.DataEsecuzione.Value;
				else
					cAcc.data_open = DateTime.Now;
				cAcc.ora = cAcc.data_open.ToString("HH:mm");
				if (alt.IdPazienteMw != null)
					cAcc.codice = alt.IdPazienteMw.IdStr;
				if (alt.DataAggiornamento.HasValue)
				{
					cAcc.data_upd = alt.DataAggiornamento.Value;
					cAcc.time_last = alt.DataAggiornamento.Value;
				}
				else
				{
					cAcc.data_upd = DateTime.Now;
					cAcc.time_last = cAcc.data_upd;
				}
				cAcc.userid = alt.IdMedico.IdStr;
				cAcc.pb_code = alt.IdProblema;
				cAcc.ac_mem = alt.Nota;
				cAcc.ac_um = alt.UnitaMisura;
				cAcc.ac_des = "ALTEZZA";
				cAcc.ac_tipo = "EO";
				cAcc.ac_prn = "N";
				cAcc.stampato = "1";
				cAcc.ac_code = "1935";
				cAcc.ac_nt_code = "MW_1935";
				cAcc.euro = 0.0M;
				return cAcc;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Same shape as the height overload, with the BMI description and its own fixed codes; a
		/// missing IdMedico likewise makes it return null.
		/// </summary>
		public cart_accert ConvertToCartAccert(BMI alt)
		{
			try
			{
				cart_accert cAcc = new cart_accert();
				cAcc.rowid = alt.Id;
				cAcc.ac_val = alt.Valore;
				if (alt.DataEsecuzione.HasValue)
					cAcc.data_open = alt.DataEsecuzione.Value;
				else
					cAcc.data_open = DateTime.Now;
				cAcc.ora = cAcc.data_open.ToString("HH:mm");
				if (alt.IdPazienteMw != null)
					cAcc.codice = alt.IdPazienteMw.IdStr;
				if (alt.DataAggiornamento.HasValue)
				{
					cAcc.data_upd = alt.DataAggiornamento.Value;
					cAcc.time_last = alt.DataAggiornamento.Value;
				}
				else
				{
					cAcc.data_upd = DateTime.Now;
					cAcc.time_last = cAcc.data_upd;
				}
				cAcc.userid = alt.IdMedico.IdStr;
				cAcc.pb_code = alt.IdProblema;
				cAcc.ac_mem = alt.Nota;
				cAcc.ac_um = alt.UnitaMisura;
				cAcc.ac_des = "BMI<BODY MASS INDEX>";
				cAcc.ac_tipo = "EO";
				cAcc.ac_prn = "N";
				cAcc.stampato = "1";
				cAcc.ac_code = "2609";
				cAcc.ac_nt_code = "MW_2609";
				cAcc.euro = 0.0M;
				return cAcc;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Same shape as the height overload, with the weight description and its own fixed codes;
		/// euro is set to zero explicitly.
		/// </summary>
		public cart_accert ConvertToCartAccert(Peso p)
		{
			try
			{
				cart_accert cAcc = new cart_accert();
				cAcc.rowid = p.Id;
				cAcc.ac_val = p.Valore;
				if (p.DataEsecuzione.HasValue)
					cAcc.data_open = p.DataEsecuzione.Value;
				else
					cAcc.data_open = DateTime.Now;
				cAcc.ora = cAcc.data_open.ToString("HH:mm");
				if (p.IdPazienteMw != null)
					cAcc.codice = p.IdPazienteMw.IdStr;
				if (p.DataAggiornamento.HasValue)
				{
					cAcc.data_upd = p.DataAggiornamento.Value;
					cAcc.time_last = p.DataAggiornamento.Value;
				}
				else
				{
					cAcc.data_upd = DateTime.Now;
					cAcc.time_last = cAcc.data_upd;
				}
				cAcc.userid = p.IdMedico.IdStr;
				cAcc.pb_code = p.IdProblema;
				cAcc.ac_mem = p.Nota;
				cAcc.ac_um = p.UnitaMisura;
				cAcc.ac_des = "PESO";
				cAcc.ac_tipo = "EO";
				cAcc.ac_prn = "N";
				cAcc.stampato = "1";
				cAcc.ac_code = "1946";
				cAcc.ac_nt_code = "MW_1946";
				cAcc.euro = 0.0M;
				return cAcc;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the exam's extension row and appends it to the caller's list. Its date precedence
		/// is DataRegistrazione, then DataRichiesta, then now, without the DataEsecuzione step used
		/// for the parent row, so when only DataEsecuzione is set the two rows can carry different
		/// data_open values. The method has no try block, so its exceptions surface in
		/// ConvertToCartAccert.
		/// </summary>
		void ConvertAccertamentoToCartMlocal(IAccertamento accertamento, List<cart_mlocal> extension_model)
		{
			cart_mlocal mlocal = new cart_mlocal();
			if (accertamento.IdPazienteMw != null)
				mlocal.codice = accertamento.IdPazienteMw.IdStr;
			if (accertamento.DataRegistrazione.HasValue)
			{
				mlocal.data_open = accertamento.DataRegistrazione.Value;
				mlocal.ora = accertamento.DataRegistrazione.Value.ToString("HH:mm");
			}
			else if (accertamento.DataRichiesta.HasValue)
			{
				mlocal.data_open = accertamento.DataRichiesta.Value;
				mlocal.ora = accertamento.DataRichiesta.Value.ToString("HH:mm");
			}
			else
			{
				mlocal.data_open = DateTime.Now;
				mlocal.ora = mlocal.data_open.ToString("HH:mm");
			}

			if (accertamento.DataAggiornamento.HasValue)
			{
				mlocal.data_upd = accertamento.DataAggiornamento.Value;
				mlocal.time_last = accertamento.DataAggiornamento.Value;
			}
			else
			{
				mlocal.data_upd = DateTime.Now;
				mlocal.time_last = mlocal.data_upd;
			}
			// A fresh getUid6 rowid for each extension row; the link to the exam is kept in
			// ref_rowid instead.
			mlocal.rowid = PrinoMexUtility.getUid6();
			mlocal.userid = accertamento.IdMedico.IdStr;
			mlocal.padrone = "A1";
			// MaxCiclo right-aligned to width three with spaces, followed by a Pngla digit.
			// Example: MaxCiclo 5 with IsPngla true gives "  51"; MaxCiclo 12 with IsPngla false
			// gives " 120"; a value of 1000 is not cut and gives "10000" or "10001".
			mlocal.imp_code = accertamento.MaxCiclo.ToString().PadLeft(3) + (accertamento.IsPngla ? "1" : "0");
			if (!string.IsNullOrEmpty(accertamento.RigaId))
				mlocal.ref_rowid = accertamento.RigaId;
			else
				mlocal.ref_rowid = accertamento.Id;
			mlocal.descr = accertamento.Nota;
			mlocal.tipo = accertamento.CicloGruppo;
			// Quantita is stored as text, so zero becomes "0" rather than staying empty.
			mlocal.ext_ora = accertamento.Quantita.ToString();
			mlocal.ext_code = accertamento.CodiceAggiuntivo;
			extension_model.Add(mlocal);
		}

		/// <summary>
		/// Certificate row; data_open comes from DataRegistrazione, DataInizioMalattia,
		/// DataAggiornamento, then now, while data_upd and time_last use DataAggiornamento or now.
		/// Ripetibile becomes 1 or 0 only when it has a value.
		/// </summary>
		public cart_certif ConvertToCartCertif(Certificato certificato)
		{
			try
			{
				cart_certif cCert = new cart_certif();
				cCert.ce_code = certificato.CodiceCertificato;
				cCert.ce_des = certificato.Nome;
				cCert.ce_inimal = certificato.DataInizioMalattia;
				cCert.ce_memo = certificato.Testo;
				if (certificato.GiorniDiPrognosi.HasValue)
					cCert.ce_progn = certificato.GiorniDiPrognosi.Value.ToString();
				if (certificato.Ripetibile.HasValue)
					cCert.ce_ripe = certificato.Ripetibile.Value ? 1 : 0;
				if (certificato.IdPazienteMw != null)
					cCert.codice = certificato.IdPazienteMw.IdStr;
				if (certificato.DataRegistrazione.HasValue)
				{
					cCert.data_open = certificato.DataRegistrazione.Value;
					cCert.ora = certificato.DataRegistrazione.Value.ToString("HH:mm");
				}
				else if (certificato.DataInizioMalattia.HasValue)
				{
					cCert.data_open = certificato.DataInizioMalattia.Value;
					cCert.ora = certificato.DataInizioMalattia.Value.ToString("HH:mm");
				}
				else if (certificato.DataAggiornamento.HasValue)
				{
					cCert.data_open = certificato.DataAggiornamento.Value;
					cCert.ora = certificato.DataAggiornamento.Value.ToString("HH:mm");
				}
				else
				{
					cCert.data_open = DateTime.Now;
					cCert.ora = cCert.data_open.ToString("HH:mm");
				}
				if (certificato.DataAggiornamento.HasValue)
				{
					cCert.data_upd = certificato.DataAggiornamento.Value;
					cCert.time_last = certificato.DataAggiornamento.Value;
				}
				else
				{
					cCert.data_upd = DateTime.Now;
					cCert.time_last = cCert.data_upd;
				}
				cCert.pb_code = certificato.IdProblema;
				cCert.rowid = certificato.Id;
				if (certificato.Stampato.HasValue)
					cCert.stampato = certificato.Stampato.Value ? "1" : "0";
				if (certificato.IdMedicoRichiedente != null)
					cCert.userid = certificato.IdMedicoRichiedente.IdStr;
				return cCert;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the concession row from the shared autorizzazione mapping, then a cart_scadenze
		/// row with the same rowid, table code "R" and the expiry taken from data_fine_autorizz.
		/// incent_code is "F" plus the Base32 form of the padded fixed code when the active
		/// ingredient matches it, else of CodiceMinsan; with neither, incent_code stays unset.
		/// There is no try block, so a failure here reaches Traduci and aborts the whole
		/// translation.
		/// </summary>
		public KeyValuePair<cart_concessioni_pip, cart_scadenze> ConvertToCartConcessioniPip(PianoTerapeutico concessione)
		{
			cart_concessioni_pip cConcPip = ConvertToCartConcessioniPPip(concessione);
			if (concessione.Principio_Attivo != null && concessione.Principio_Attivo.CodicePrincipioAttivo == "279900")
				cConcPip.incent_code = "F" + GenericUtils.MinsanToBase32("000279900");
			else if (!string.IsNullOrEmpty(concessione.CodiceMinsan))
				cConcPip.incent_code = "F" + GenericUtils.MinsanToBase32(concessione.CodiceMinsan);
			cart_scadenze cScad = new cart_scadenze();
			if (concessione.IdPazienteMw != null)
				cScad.codice = concessione.IdPazienteMw.IdStr;
			cScad.rowid = concessione.Id;
			cScad.tabella = "R";
			// data_open follows the authorization date when present, otherwise now; data_upd and
			// time_last reuse the concession's data_upd so both rows agree.
			if (cConcPip.data_autorizzazione.HasValue)
				cScad.data_open = cConcPip.data_autorizzazione.Value;
			else
				cScad.data_open = DateTime.Now;
			cScad.data_upd = cConcPip.data_upd;
			cScad.time_last = cConcPip.data_upd;
			if (concessione.IdMedico != null)
				cScad.userid = concessione.IdMedico.IdStr;
			cScad.data_scad = cConcPip.data_fine_autorizz;
			cScad.descr = "Piano/Registro ASL: " + concessione.Nome;
			return new KeyValuePair<cart_concessioni_pip, cart_scadenze>(cConcPip, cScad);
		}

		/// <summary>
		/// Shared mapping for plans, registries and concessions. The end date is kept only for
		/// years after 1970, so an end date in 1970 itself is dropped and the scadenze row built
		/// from it gets a null expiry.
		/// </summary>
		cart_concessioni_pip ConvertToCartConcessioniPPip(AbstractAutorizzazione concessione)
		{
			cart_concessioni_pip cConcPip = new cart_concessioni_pip();
			if (concessione.IdPazienteMw != null)
				cConcPip.codice = concessione.IdPazienteMw.IdStr;
			cConcPip.rowid = concessione.Id;
			cConcPip.data_autorizzazione = concessione.DataAutorizzazione;
			cConcPip.numero_autorizzazione = concessione.NumeroAutorizzazione;
			if (concessione.DataFineAutorizzazione.HasValue)
			{
				//aggiungo questo check su data minima, perchè è arrivata per la dima di un'inizio di piano la data 1970-01-01 che cmq non ci stava & il piano non veniva caricato.
				if (concessione.DataFineAutorizzazione.Value.Year > 1970)
					cConcPip.data_fine_autorizz = concessione.DataFineAutorizzazione;
			}
			cConcPip.numero_massimo = concessione.Quantita;
			cConcPip.note = concessione.Note;
			if (concessione.IdMedico != null)
				cConcPip.userid = concessione.IdMedico.IdStr;
			if (concessione.DataAggiornamento.HasValue)
				cConcPip.data_upd = concessione.DataAggiornamento.Value;
			else
				cConcPip.data_upd = DateTime.Now;
			return cConcPip;
		}

		/// <summary>
		/// incent_code comes from the concession's Ppip; a concession without Ppip throws, and with
		/// no try here the whole Traduci call returns null.
		/// </summary>
		public cart_concessioni_pip ConvertToCartConcessioniPip(Concessione concessione)
		{
			cart_concessioni_pip cConcPip = ConvertToCartConcessioniPPip(concessione);
			cConcPip.incent_code = concessione.Ppip.Id;
			return cConcPip;
		}

		/// <summary>
		/// incent_code is "REG" followed by the registry number, e.g. number 12 gives "REG12".
		/// </summary>
		public cart_concessioni_pip ConvertToCartConcessioniPip(Registro concessione)
		{
			cart_concessioni_pip cConcPip = ConvertToCartConcessioniPPip(concessione);
			cConcPip.incent_code = "REG" + concessione.NumeroRegistro;
			return cConcPip;
		}

		/// <summary>
		/// Advice row. Without DataAggiornamento, data_upd copies data_open rather than taking a
		/// new current time. stampato is set only when Stampato compares equal to true. There is no
		/// try block, so an exception here aborts Traduci.
		/// </summary>
		public cart_consig ConvertToCartConsig(Consiglio consiglio)
		{
			cart_consig cCon = new cart_consig();
			if (consiglio.IdPazienteMw != null)
				cCon.codice = consiglio.IdPazienteMw.IdStr;
			if (consiglio.DataInizio.HasValue)
				cCon.data_open = consiglio.DataInizio.Value;
			else
				cCon.data_open = DateTime.Now;
			if (consiglio.DataAggiornamento.HasValue)
				cCon.data_upd = consiglio.DataAggiornamento.Value;
			else
				cCon.data_upd = cCon.data_open;
			cCon.rowid = consiglio.Id;
			cCon.ora = cCon.data_open.ToString("HH:mm");
			if (consiglio.IdMedico != null)
				cCon.userid = consiglio.IdMedico.IdStr;
			cCon.pb_code = consiglio.IdProblema;
			cCon.cg_des = consiglio.Descrizione;
			if (consiglio.Stampato == true)
				cCon.stampato = "1";
			cCon.cg_code = consiglio.Riferimento;
			return cCon;
		}

		/// <summary>
		/// Description row; data_open falls back from DataOpen to DataAggiornamento to now, and
		/// data_upd and time_last fall back to data_open.
		/// </summary>
		public cart_descriz ConvertToCartDescriz(SOVP sovp)
		{
			try
			{
				cart_descriz cDesc = new cart_descriz();
				if (sovp.IdPazienteMw != null)
					cDesc.codice = sovp.IdPazienteMw.IdStr;
				if (sovp.DataOpen.HasValue)
					cDesc.data_open = sovp.DataOpen.Value;
				else if (sovp.DataAggiornamento.HasValue)
					cDesc.data_open = sovp.DataAggiornamento.Value;
				else
					cDesc.data_open = DateTime.Now;
				if (sovp.DataAggiornamento.HasValue)
				{
					cDesc.data_upd = sovp.DataAggiornamento.Value;
					cDesc.time_last = sovp.DataAggiornamento.Value;
				}
				else
				{
					cDesc.data_upd = cDesc.data_open;
					cDesc.time_last = cDesc.data_open;
				}
				cDesc.de_code = sovp.InfoAggiuntive;
				cDesc.de_descr = sovp.Descrizione;
				if (sovp.Tipo.HasValue)
					cDesc.de_flag = Utils.SOVPTypeToString(sovp.Tipo.Value);
				cDesc.ora = cDesc.data_open.ToString("HH:mm");
				cDesc.pb_code = sovp.CodiceProblema;
				cDesc.rowid = sovp.Id;
				if (sovp.IdMedico != null)
					cDesc.userid = sovp.IdMedico.IdStr;
				return cDesc;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Only an impegnativa marked Modified produces a header row; otherwise the key is null.
		/// Its Commento is re-encoded by ImpegnativaUtils and written back onto the input bean
		/// before being copied. Detail rows are converted from ListaIdDettagli in both cases.
		/// Errors give a null pair.
		/// </summary>
		public KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> ConvertToCartImpegnative(Impegnativa impegnativa)
		{
			try
			{
				cart_impegnative cImpegn = new cart_impegnative();
				List<cart_righe_impegnative> listaDettagliImpegnativa = new List<cart_righe_impegnative>();
				if (impegnativa.Modified)
				{
					impegnativa.Commento = ImpegnativaUtils.EncodeComment(impegnativa);
					if (impegnativa.EsenzioneImpegnativa != null)
					{
						cImpegn.cod_ese = impegnativa.EsenzioneImpegnativa.Codice;
						cImpegn.icd9_ese = impegnativa.EsenzioneImpegnativa.Icd9;
						cImpegn.num_ese = impegnativa.EsenzioneImpegnativa.Numero;
					}
					if (impegnativa.IdPazienteMw != null)
						cImpegn.codice = impegnativa.IdPazienteMw.IdStr;
					cImpegn.commento = impegnativa.Commento;
					if (impegnativa.IsConcessoSSN.HasValue)
						cImpegn.concessi_ssn = impegnativa.IsConcessoSSN.Value ? "S" : "N";
					cImpegn.data_open = impegnativa.Data;
					cImpegn.data_upd = DateTime.Now;
					cImpegn.time_last = DateTime.Now;
					cImpegn.id_imp = impegnativa.BAR1BAR2;
					// Each entry is matched to a column by its exact key name; unknown keys are
					// ignored and, if a key repeats, the last value wins.
					if (impegnativa.Marche != null)
					{
						foreach (KeyValuePair<string, string> item in impegnativa.Marche)
						{
							if (item.Key == "marca_a")
								cImpegn.marca_a = item.Value;
							else if (item.Key == "marca_r")
								cImpegn.marca_r = item.Value;
							else if (item.Key == "marca_sra_s")
								cImpegn.marca_sra_s = item.Value;
							else if (item.Key == "marca_sra_r")
								cImpegn.marca_sra_r = item.Value;
							else if (item.Key == "marca_sra_a")
								cImpegn.marca_sra_a = item.Value;
							else if (item.Key == "marca_urg_b")
								cImpegn.marca_urg_b = item.Value;
							else if (item.Key == "marca_urg_d")
								cImpegn.marca_urg_d = item.Value;
							else if (item.Key == "marca_urg_p")
								cImpegn.marca_urg_p = item.Value;
							else if (item.Key == "marca_urg_u")
								cImpegn.marca_urg_u = item.Value;
							else if (item.Key == "marca_non_esente")
								cImpegn.marca_non_esente = item.Value;
							else if (item.Key == "marca_stampa_pc")
								cImpegn.marca_stampa_pc = item.Value;
						}
					}
					cImpegn.motivo = impegnativa.Motivo;
					cImpegn.nota_1 = impegnativa.RossaNotaRiga1;
					cImpegn.nota_2 = impegnativa.RossaNotaRiga2;
					cImpegn.num_ese_r = impegnativa.EsenzioneStampataSuRicetta;
					cImpegn.otto_per_regione = impegnativa.OttoPerRegione;
					cImpegn.prelievo = impegnativa.Prelievo;
					if (impegnativa.IdMedicoPrescrittore != null)
						cImpegn.prescrittore_id = impegnativa.IdMedicoPrescrittore.IdStr;
					cImpegn.retro_cod_ist = impegnativa.CodiceIdentificativoIstituzionale;
					cImpegn.retro_num_id_pers = impegnativa.CodiceIdentificativoPersonale;
					cImpegn.retro_num_tessera = impegnativa.NumeroTessera;
					cImpegn.rowid = impegnativa.Id;
					if (impegnativa.Asl != null)
						cImpegn.sigla_pr_asl = impegnativa.Asl.Codice;
					cImpegn.sintesi = impegnativa.QuesitoDiagnostico;
					cImpegn.tipo_ricetta = impegnativa.Tipo;
					if (impegnativa.TipoRicetta.HasValue)
						cImpegn.tipo_operaz = impegnativa.TipoRicetta.Value.ToString();
					if (impegnativa.IdMedicoTitolare != null)
						cImpegn.titolare_id = impegnativa.IdMedicoTitolare.IdStr;
					// Zero-padded to three digits: 7 gives "007", 0 or a negative count gives
					// "001", and 1234 stays "1234".
					if (impegnativa.Confezioni > 0)
						cImpegn.totale_conf = impegnativa.Confezioni.ToString().PadLeft(3, '0');
					else
						cImpegn.totale_conf = "001";
					cImpegn.urgenza = impegnativa.Urgenza;
					// userid takes the first available of the registering, prescribing and holder
					// doctors; with none, it stays unset.
					if (impegnativa.IdMedico != null)
						cImpegn.userid = impegnativa.IdMedico.IdStr;
					else if (impegnativa.IdMedicoPrescrittore != null)
						cImpegn.userid = impegnativa.IdMedicoPrescrittore.IdStr;
					else if (impegnativa.IdMedicoTitolare != null)
						cImpegn.userid = impegnativa.IdMedicoTitolare.IdStr;
				}
				else
				{
					cImpegn = null;
				}
				listaDettagliImpegnativa = ConvertToCartRigheImpegnative(impegnativa);
				return new KeyValuePair<cart_impegnative, List<cart_righe_impegnative>>(cImpegn, listaDettagliImpegnativa);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_impegnative, List<cart_righe_impegnative>>(null, null);
			}
		}

		/// <summary>
		/// Attachment row; data_open falls back from DataInserimento to Data to now, tipo defaults
		/// to "d", and a missing IdMedico makes the method return null.
		/// </summary>
		public cart_immagini ConvertToCartImmagini(Allegato allegato)
		{
			try
			{
				cart_immagini cImm = new cart_immagini();
				if (allegato.IdPazienteMw != null)
					cImm.codice = allegato.IdPazienteMw.IdStr;
				if (allegato.DataInserimento.HasValue)
					cImm.data_open = allegato.DataInserimento.Value;
				else if (allegato.Data.HasValue)
					cImm.data_open = allegato.Data.Value;
				else
					cImm.data_open = DateTime.Now;
				if (allegato.DataAggiornamento.HasValue)
					cImm.data_upd = allegato.DataAggiornamento.Value;
				else
					cImm.data_upd = cImm.data_open;
				cImm.dati = allegato.Testo;
				cImm.indirizzo = allegato.NomeFile;
				cImm.note = allegato.Annotazione;
				cImm.numero = allegato.Pagina;
				cImm.ora = cImm.data_open.ToString("HH:mm");
				cImm.rowid = allegato.Id;
				if (allegato.Tipo.HasValue)
					cImm.tipo = Utils.ConvertTipoAllegato(allegato.Tipo.Value);
				else
					cImm.tipo = "d";
				cImm.tabella = allegato.Riferimento;
				cImm.time_last = cImm.data_upd;
				cImm.userid = allegato.IdMedico.IdStr;
				return cImm;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Incentive service row plus optional virtual rows for state and executor. Both virtual
		/// rows point back through virtual_sub_id to the cart_incent rowid and copy its dates and
		/// user. The virtual list stays null when neither field is filled.
		/// </summary>
		public KeyValuePair<cart_incent, List<cart_virtual>> ConvertToCartIncent(PPIP visita)
		{
			try
			{
				cart_incent cInc = new cart_incent();
				List<cart_virtual> listaVirtual = null;
				if (visita.IdPaziente != null)
					cInc.codice = visita.IdPaziente.IdStr;
				cInc.data_open = visita.DataEffettuazione;
				cInc.data_upd = visita.DataAggiornamento;
				cInc.time_last = visita.DataAggiornamento;
				cInc.rowid = visita.Id;
				cInc.ora = visita.DataEffettuazione.ToString("HH:mm");
				if (visita.IdMedico != null)
					cInc.userid = visita.IdMedico.IdStr;
				cInc.descriz = visita.Descrizione;
				cInc.diagnosi = visita.Nota;
				cInc.incent_code = visita.IdPrestazioneOvisita;
				cInc.id_concessione = visita.IdConcessione;
				cInc.tipo = visita.TipoContatto;
				decimal prezzo;
				// First parse uses the current culture with thousands separators disallowed; on
				// failure, commas are turned into dots and the text is parsed with the invariant
				// culture. Example: under a culture whose decimal mark is a dot, "12,50" fails the
				// first parse, becomes "12.50" and yields 12.50. The normalized text is written
				// back onto visita.Prezzo.
				if (decimal.TryParse(visita.Prezzo, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out prezzo))
					cInc.euro = prezzo;
				else if (!string.IsNullOrEmpty(visita.Prezzo))
				{
					visita.Prezzo = visita.Prezzo.Replace(",", ".");
					if (decimal.TryParse(visita.Prezzo, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out prezzo))
						cInc.euro = prezzo;
				}
				// A failure while building the virtual rows drops them but keeps the cart_incent
				// row.
				try
				{
					if (!string.IsNullOrEmpty(visita.Stato))
					{
						if (listaVirtual == null)
							listaVirtual = new List<cart_virtual>();
						cart_virtual cVirt = new cart_virtual();
						if (visita.IdPaziente != null)
							cVirt.codice = visita.IdPaziente.IdStr;
						cVirt.data_open = cInc.data_open;
						cVirt.data_upd = cInc.data_upd;
						cVirt.item_id = "addenda_pip_esterna";
						cVirt.ora = cInc.data_open.ToString("HH:mm");
						cVirt.rowid = PrinoMexUtility.getUid6();
						cVirt.time_last = cVirt.data_upd;
						cVirt.userid = cInc.userid;
						cVirt.valore = visita.Stato;
						cVirt.virtual_id = "prestazione_incentivante";
						cVirt.virtual_sub_id = cInc.rowid;
						listaVirtual.Add(cVirt);
					}
					if (!string.IsNullOrEmpty(visita.Esecutore))
					{
						if (listaVirtual == null)
							listaVirtual = new List<cart_virtual>();
						cart_virtual cVirt = new cart_virtual();
						if (visita.IdPaziente != null)
							cVirt.codice = visita.IdPaziente.IdStr;
						cVirt.data_open = cInc.data_open;
						cVirt.data_upd = cInc.data_upd;
						cVirt.item_id = "id_esecutore_pipp";
						cVirt.ora = cInc.data_open.ToString("HH:mm");
						cVirt.rowid = PrinoMexUtility.getUid6();
						cVirt.time_last = cVirt.data_upd;
						cVirt.userid = cInc.userid;
						cVirt.valore = visita.Esecutore;
						cVirt.virtual_id = "prestazione_incentivante";
						cVirt.virtual_sub_id = cInc.rowid;
						listaVirtual.Add(cVirt);
					}
				}
				catch (Exception ex)
				{
					logger.Error(this, ex);
					listaVirtual = null;
				}
				KeyValuePair<cart_incent, List<cart_virtual>> kObj = new KeyValuePair<cart_incent, List<cart_virtual>>(cInc, listaVirtual);
				return kObj;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_incent, List<cart_virtual>>(null, null);
			}
		}

		/// <summary>
		/// Only intolerances coded as Famiglia are converted; any other CodiceTipo returns null and
		/// Traduci skips it. non_rilevante is set to "1" only when Rilevante compares equal to
		/// false; a missing IdMedico makes the method return null.
		/// </summary>
		public cart_intoll ConvertToCartIntolleranze(Intolleranza intolleranza)
		{
			if (intolleranza.CodiceTipo == Beans.TipoCodice.Famiglia)
			{
				try
				{
					cart_intoll cIntol = new cart_intoll();
					cIntol.co_atc = intolleranza.CodiceAtc;
					if (intolleranza.IdPazienteMw != null)
						cIntol.codice = intolleranza.IdPazienteMw.IdStr;
					if (intolleranza.DataRegistrazione.HasValue)
					{
						cIntol.data_open = intolleranza.DataRegistrazione.Value;
						cIntol.ora = intolleranza.DataRegistrazione.Value.ToString("HH:mm");
					}
					else if (intolleranza.DataAggiornamento.HasValue)
					{
						cIntol.data_open = intolleranza.DataAggiornamento.Value;
						cIntol.ora = intolleranza.DataAggiornamento.Value.ToString("HH:mm");
					}
					else
					{
						cIntol.data_open = DateTime.Now;
						cIntol.ora = cIntol.data_open.ToString("HH:mm");
					}
					cIntol.in_attivo = intolleranza.CodicePa;
					cIntol.in_codes = intolleranza.Descrizione;
					cIntol.in_codifa = intolleranza.Codice;
					cIntol.in_nota = intolleranza.Reazione;
					if(intolleranza.Rilevante == false)
						cIntol.non_rilevante = "1";
					cIntol.rowid = intolleranza.Id;
					if(intolleranza.DataAggiornamento.HasValue)
					{
						cIntol.time_last = intolleranza.DataAggiornamento.Value;
						cIntol.data_upd = intolleranza.DataAggiornamento.Value;
					}
					else
					{
						cIntol.data_upd = DateTime.Now;
						cIntol.time_last = cIntol.data_upd;
					}
					cIntol.userid = intolleranza.IdMedico.IdStr;
					return cIntol;
				}
				catch (Exception ex)
				{
					logger.Error(this, ex);
					return null;
				}
			}
			else
				return null;
		}

		/// <summary>
		/// Builds an exemption row that has no source record: a new rowid, current dates and
		/// sigla_si "X". motese gets a descriptive text for the five codes listed; any other code
		/// leaves motese unset. Errors return null.
		/// </summary>
		cart_paz_ese GetEsenzioneConvenzione(string codice, string idMedico, string sigla)
		{
			try
			{
				cart_paz_ese cPazEs=new cart_paz_ese();
				cPazEs.rowid =PrinoMexUtility.getUid6();
				cPazEs.cod_ese = sigla;
				cPazEs.codice = codice;
				cPazEs.data_open = DateTime.Now;
				cPazEs.ora = cPazEs.data_open.ToString("HH:mm");
				cPazEs.data_upd = cPazEs.data_open;
				cPazEs.time_last = cPazEs.data_open;
				cPazEs.userid = idMedico;
				if (sigla == "_IS")
					cPazEs.motese = "TIPO RICETTA: ass. italiani, resid. estero, temp. in italia, a carico SSN";
				else if (sigla == "_NE")
					cPazEs.motese = "TIPO RICETTA: ass. stranieri SASN da istituzioni estere europee";
				else if (sigla == "_ST")
					cPazEs.motese = "TIPO RICETTA: stranieri in temp. soggiorno (STP)";
				else if (sigla == "_UE")
					cPazEs.motese = "TIPO RICETTA: assicurati europei in temp. soggiorno";
				else if (sigla == "_S2")
					cPazEs.motese = "TIPO RICETTA: stranieri in temp. soggiorno (STP) a carico SSN";
				cPazEs.sigla_si = "X";
				return cPazEs;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}

		}

		/// <summary>
		/// Exemption row; data_open falls back from DataApertura to DataRilascio to
		/// DataAggiornamentoCertificato to now, while data_upd uses DataAggiornamentoCertificato or
		/// now.
		/// </summary>
		public cart_paz_ese ConvertToCartEsenzioni(Esenzione esenzione)
		{
			try
			{
				cart_paz_ese cPazEs = new cart_paz_ese();
				cPazEs.cod_ese = esenzione.Codice;
				if (esenzione.IdPazienteMw != null)
					cPazEs.codice = esenzione.IdPazienteMw.IdStr;
				cPazEs.cp_code = esenzione.Icd9;
				if (esenzione.DataApertura.HasValue)
				{
					cPazEs.data_open = esenzione.DataApertura.Value;
					cPazEs.ora = esenzione.DataApertura.Value.ToString("HH:mm");
				}
				else if (esenzione.DataRilascio.HasValue)
				{
					cPazEs.data_open = esenzione.DataRilascio.Value;
					cPazEs.ora = esenzione.DataRilascio.Value.ToString("HH:mm");
				}
				else if (esenzione.DataAggiornamentoCertificato.HasValue)
				{
					cPazEs.data_open = esenzione.DataAggiornamentoCertificato.Value;
					cPazEs.ora = esenzione.DataAggiornamentoCertificato.Value.ToString("HH:mm");
				}
				else
				{
					cPazEs.data_open = DateTime.Now;
					cPazEs.ora = cPazEs.data_open.ToString("HH:mm");
				}
				if (esenzione.DataAggiornamentoCertificato.HasValue)
				{
					cPazEs.data_upd = esenzione.DataAggiornamentoCertificato.Value;
					cPazEs.time_last = esenzione.DataAggiornamentoCertificato.Value;
				}
				else
				{
					cPazEs.data_upd = DateTime.Now;
					cPazEs.time_last = cPazEs.data_upd;
				}
				cPazEs.dese = esenzione.DataRilascio;
				cPazEs.dscdese = esenzione.DataScadenza;
				cPazEs.motese = esenzione.Nome;
				cPazEs.numese = esenzione.Numero;
				cPazEs.pb_code = esenzione.IdProblema;
				cPazEs.rowid = esenzione.Id;
				cPazEs.sigla_si = esenzione.Sigla;
				cPazEs.userid = esenzione.IdMedico != null ? esenzione.IdMedico.IdStr : null;
				// A deactivated exemption is marked by lowercasing sigla_si, e.g. "AB" becomes
				// "ab"; with a null Sigla this call throws and the catch returns null.
				if (esenzione.Disattivata)
					cPazEs.sigla_si = cPazEs.sigla_si.ToLowerInvariant();
				return cPazEs;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Blood pressure row; heart rate is stored only when it parses as an integer, and a
		/// missing IdMedico makes the method return null.
		/// </summary>
		public cart_press ConvertToCartPressioni(MisurePressione pressione)
		{
			try
			{
				cart_press cPress = new cart_press();
				if (pressione.IdPazienteMw != null)
					cPress.codice = pressione.IdPazienteMw.IdStr;
				if (pressione.DataEsecuzione.HasValue)
				{
					cPress.data_open = pressione.DataEsecuzione.Value;
					cPress.ora = pressione.DataEsecuzione.Value.ToString("HH:mm");
				}
				else
				{
					cPress.data_open = DateTime.Now;
					cPress.ora = cPress.data_open.ToString("HH:mm");
				}
				if (pressione.DataAggiornamento.HasValue)
				{
					cPress.data_upd = pressione.DataAggiornamento.Value;
					cPress.time_last = pressione.DataAggiornamento.Value;
				}
				else
				{
					cPress.data_upd = DateTime.Now;
					cPress.time_last = cPress.data_upd;
				}
				int freq;
				if (int.TryParse(pressione.FrequenzaCardiaca, out freq))
					cPress.frequenza = freq;
				cPress.p_max = pressione.Massima;
				cPress.p_min = pressione.Minima;
				cPress.p_terap = pressione.Nota;
				cPress.pb_code = pressione.IdProblema;
				cPress.rowid = pressione.Id;
				cPress.userid = pressione.IdMedico.IdStr;
				return cPress;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Each aggregated entry has its own try block, so a bad entry is logged and skipped while
		/// the rest are kept. A null input list throws before the loop, which the calling problem
		/// conversion turns into a null pair.
		/// </summary>
		List<cart_problemi> ConvertToCartProblemi(List<StoriaClinica> problemiAggregati)
		{
			List<cart_problemi> retVal = new List<cart_problemi>();
			foreach (StoriaClinica problemaAgg in problemiAggregati)
			{
				try
				{
					cart_problemi cProb = new cart_problemi();
					if (problemaAgg.IdPazienteMw != null)
						cProb.codice = problemaAgg.IdPazienteMw.IdStr;
					if (problemaAgg.DataInizio.HasValue)
					{
						cProb.data_open = problemaAgg.DataInizio.Value;
						cProb.ora = problemaAgg.DataInizio.Value.ToString("HH:mm");
					}
					else
					{
						cProb.data_open = DateTime.Now;
						cProb.ora = cProb.data_open.ToString("HH:mm");
					}
					// data_upd falls back from DataAggiornamento to DataInizio to now, and
					// time_last copies it.
					if (problemaAgg.DataAggiornamento.HasValue)
					{
						cProb.data_upd = problemaAgg.DataAggiornamento.Value;
					}
					else if (problemaAgg.DataInizio.HasValue)
					{
						cProb.data_upd = problemaAgg.DataInizio.Value;
					}
					else
					{
						cProb.data_upd = DateTime.Now;
					}
					cProb.time_last = cProb.data_upd;
					cProb.rowid = problemaAgg.Id;
					cProb.userid = problemaAgg.IdMedico.IdStr;
					cProb.pb_code = problemaAgg.IdProblemaMw;
					cProb.cp_code = problemaAgg.Icd9;
					cProb.cp_cod2 = problemaAgg.Icd9_sub;
					cProb.certezza = problemaAgg.Certezza;
					cProb.pr_descr = problemaAgg.Descrizione;
					cProb.addenda = problemaAgg.DescrizioneAggiuntiva;
					// modo_append is "S" when the extra description is in use, null when it is
					// explicitly not, and "A" when the flag is unset.
					if (problemaAgg.UsaDescrizioneAggiuntiva.HasValue)
					{
						if (problemaAgg.UsaDescrizioneAggiuntiva.Value)
							cProb.modo_append = "S";
						else
							cProb.modo_append = null;
					}
					else
						cProb.modo_append = "A";
					cProb.tipo_code = problemaAgg.Codifica;
					retVal.Add(cProb);
				}
				catch (Exception ex)
				{
					logger.Error(this, ex);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Builds the profile row with a fresh rowid and current dates; userid comes from
		/// IDTitolare, else the doctor's IdMw. Menarche and menopause ages are stored only when
		/// they parse as integers. The companion virtual row uses the fixed values passed below,
		/// with valore "1" when the history text is non-empty and addWnoteToProblemi is true, else
		/// "0". Errors return a null pair.
		/// </summary>
		public KeyValuePair<cart_profilo, cart_virtual> ConvertToCartProfilo(PazienteMW paziente, bool addWnoteToProblemi)
		{
			try
			{
				cart_profilo cProf = new cart_profilo();
				cProf.codice = paziente.IdMw.IdStr;
				cProf.data_open = DateTime.Now;
				cProf.data_upd = cProf.data_open;
				cProf.time_last = cProf.data_open;
				cProf.rowid = PrinoMexUtility.getUid6();
				cProf.ora = cProf.data_open.ToString("HH:mm");
				if (paziente.IDTitolare != null)
					cProf.userid = paziente.IDTitolare.IdStr;
				else if (paziente.Medico != null)
				{
					if (paziente.Medico.IdMw != null)
						cProf.userid = paziente.Medico.IdMw.IdStr;
				}

				cProf.wnote = paziente.StoriaClinica;
				cProf.pa_grsang = paziente.GruppoSanguigno;
				if (paziente.EsamiDonna != null)
				{
					// GENERO EXC PER QUALCHE VALORE VUOTO/NULL, QUINDI HO AGGIUNTO IL IsNullOrEmpty
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenarca))
					{
						int eta;
						if (int.TryParse(paziente.EsamiDonna.EtaMenarca, out eta))
							cProf.pa_menarca = eta;
					}
					if (!string.IsNullOrEmpty(paziente.EsamiDonna.EtaMenopausa))
					{
						int eta;
						if (int.TryParse(paziente.EsamiDonna.EtaMenopausa, out eta))
							cProf.pa_menop = eta;
					}
					cProf.pa_abspo = paziente.EsamiDonna.NumeroAborti;
					cProf.pa_gravid = paziente.EsamiDonna.NumeroGravidanze;
					cProf.pa_ivg = paziente.EsamiDonna.NumeroInterruzioniVolontarieGravidanza;
				}
				cProf.feno = paziente.Etnicita;
				cProf.nl_organi_mancanti = paziente.OrganiMancanti;
				cProf.pa_rh = paziente.Rh;
				cProf.nl_emergenza_short = paziente.NoteEmergenza;
				cart_virtual cVirt = null;
				if (!string.IsNullOrEmpty(cProf.wnote) & addWnoteToProblemi)
					cVirt = CreateRowCartVirtual(cProf.codice, "0000009", "NSTCABS", "nstcabs", "1");
				else
					cVirt = CreateRowCartVirtual(cProf.codice, "0000009", "NSTCABS", "nstcabs", "0");
				return new KeyValuePair<cart_profilo, cart_virtual>(cProf, cVirt);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_profilo, cart_virtual>(null, null);
			}
		}

		/// <summary>
		/// Converts a prescribed problem into a cart_pazpbl row plus its aggregated cart_problemi
		/// rows. data_open falls back from DataInizio to DataRegistrazione to now, and one captured
		/// now keeps every fallback in this call identical. Errors return a null pair.
		/// </summary>
		public KeyValuePair<cart_pazpbl, List<cart_problemi>> ConvertToCart_PazPbl_Problemi(IProblemaPrescritto problema)
		{
			try
			{
				DateTime now = DateTime.Now;
				cart_pazpbl cPazProb = new cart_pazpbl();
				cPazProb.codice = problema.IdPaziente;
				if (problema.DataInizio.HasValue)
				{
					cPazProb.data_open = problema.DataInizio.Value;
					cPazProb.ora = problema.DataInizio.Value.ToString("HH:mm");
				}
				else if(problema.DataRegistrazione.HasValue)
				{
					cPazProb.data_open = problema.DataRegistrazione.Value;
					cPazProb.ora = problema.DataRegistrazione.Value.ToString("HH:mm");
				}
				else
				{
					cPazProb.data_open = now;
					cPazProb.ora = now.ToString("HH:mm");
				}
				// A non-empty Cluster replaces the HH:mm text in ora.
				if (!string.IsNullOrEmpty(problema.Cluster))
				{
					cPazProb.ora = problema.Cluster;
				}
				if (problema.DataAggiornamento.HasValue)
				{
					cPazProb.data_upd = problema.DataAggiornamento.Value;
					cPazProb.time_last = problema.DataAggiornamento.Value;
				}
				else
				{
					cPazProb.data_upd = now;
					cPazProb.time_last = now;
				}
				cPazProb.rowid = problema.Id;
				cPazProb.userid = problema.IdMedico.IdStr;
				cPazProb.pb_code = problema.IdProblemaMw;
				// An empty state with an end date becomes "I", and that value is written back onto
				// the input bean. Any state other than "A", "I" or "R" is stored as "A": "X" gives
				// "A", and an empty state with no end date also gives "A".
				if (string.IsNullOrEmpty(problema.Stato) && problema.DataFine.HasValue)
				{
					problema.Stato = "I";
				}
				if (string.IsNullOrEmpty(problema.Stato) || (problema.Stato != "A" && problema.Stato != "I" && problema.Stato != "R"))
					cPazProb.pb_status = "A";
				else if (problema.Stato == "A" || problema.Stato == "I" || problema.Stato == "R")
					cPazProb.pb_status = problema.Stato;

				if (problema.UsaDescrizioneAggiuntiva.HasValue)
				{
					if (problema.UsaDescrizioneAggiuntiva.Value)
						cPazProb.nome_pbl = problema.DescrizioneAggiuntiva;
				}
				// Name selection when the extra description was not chosen: a description starting
				// with "non codificato" (case-insensitive) is replaced by the extra description
				// when one exists. Example: "Non codificato" with extra text "cefalea" gives
				// "cefalea"; without the extra text it stays "Non codificato". With no description
				// at all, the extra description is used.
				if (string.IsNullOrEmpty(cPazProb.nome_pbl))
				{
					if (!string.IsNullOrEmpty(problema.Descrizione))
					{
						if (problema.Descrizione.ToLower().StartsWith("non codificato") && string.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
							cPazProb.nome_pbl = problema.Descrizione;
						else if (problema.Descrizione.ToLower().StartsWith("non codificato") && !string.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
							cPazProb.nome_pbl = problema.DescrizioneAggiuntiva;
						else
							cPazProb.nome_pbl = problema.Descrizione;
					}
					else if (!string.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
						cPazProb.nome_pbl = problema.DescrizioneAggiuntiva;
				}
				cPazProb.pb_lnk = problema.Classe;
				cPazProb.cp_code = problema.Icd9;
				cPazProb.cp_cod2 = problema.Icd9_sub;
				
				if (problema.DataRegistrazione.HasValue)
					cPazProb.data_registr = problema.DataRegistrazione.Value;
				else if (problema.DataInizio.HasValue) //Per questioni di consistenza del dato è necessario che se la data registrazione è valorizzata allora data_registr data_open e data_upd siano >= ad essa. Lo stesso per gli accertamenti.
					cPazProb.data_registr = problema.DataInizio.Value;
				else
					cPazProb.data_registr = now;

				cPazProb.data_close = problema.DataFine;
				cPazProb.modalita = problema.Modalita;
				if (problema.Evidenza)
					cPazProb.profondita = "I";
				cPazProb.cod_ese = problema.CodiceEsenzione;
				cPazProb.certezza = problema.Certezza;
				if (problema.Pubblicabile)
					cPazProb.pubblicabile = "A";
				// The aggregated list goes through ConvertToCartProblemi, which keeps whatever
				// entries convert.
				List<cart_problemi> problemaAgg = ConvertToCartProblemi(problema.ProblemiAggregati);
				return new KeyValuePair<cart_pazpbl, List<cart_problemi>>(cPazProb, problemaAgg);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_pazpbl, List<cart_problemi>>(null, null);
			}
		}

		/// <summary>
		/// Request row. There is no try block, so a missing IdMedico or another failure reaches
		/// Traduci and aborts the translation. Flags become "1" only when true; quantity is stored
		/// as text only when set.
		/// </summary>
		public cart_riabil ConvertToCartRiabil(Richiesta richiesta)
		{
			cart_riabil cRiabil = new cart_riabil();
			if (richiesta.IdPazienteMw != null)
				cRiabil.codice = richiesta.IdPazienteMw.IdStr;
			if (richiesta.DataRichiesta.HasValue)
				cRiabil.data_open = richiesta.DataRichiesta.Value;
			else
				cRiabil.data_open = DateTime.Now;
			if (richiesta.DataAggiornamento.HasValue)
				cRiabil.data_upd = richiesta.DataAggiornamento.Value;
			else
				cRiabil.data_upd = DateTime.Now;
			cRiabil.rowid = richiesta.Id;
			cRiabil.ora = cRiabil.data_open.ToString("HH:mm");
			cRiabil.userid = richiesta.IdMedico.IdStr;
			cRiabil.pb_code = richiesta.IdProblema;
			cRiabil.ri_des = richiesta.Descrizione;
			if (richiesta.Quantita.HasValue)
				cRiabil.ri_qta = richiesta.Quantita.Value.ToString();
			cRiabil.ri_sede = richiesta.Nota;
			cRiabil.ri_co_sede = richiesta.IdNota;
			if (richiesta.EsenzioneApplicata != null)
			{
				cRiabil.ri_ese = richiesta.EsenzioneApplicata.Nome;
				cRiabil.cod_ese = richiesta.EsenzioneApplicata.Codice;
				cRiabil.num_ese = richiesta.EsenzioneApplicata.Numero;
			}
			cRiabil.ri_tipo = richiesta.Tipo;
			cRiabil.ri_prn = richiesta.Stato;
			if (richiesta.Evidenza)
				cRiabil.ri_query = "1";
			if (richiesta.Stampato)
				cRiabil.stampato = "1";
			cRiabil.ri_code = richiesta.CodiceRichiesta;
			cRiabil.ri_nt_code = richiesta.CodiceNtRichiesta;
			cRiabil.indotto = richiesta.Indotto;
			cRiabil.euro = richiesta.Costo;
			cRiabil.ur_pb_id = richiesta.IdProblemaOriginario;
			return cRiabil;
		}

		/// <summary>
		/// Converts the detail lines of an impegnativa; lines not marked Modified are skipped. Each
		/// line has its own try block, so one failing line is logged and left out. A line without
		/// Id gets a fresh getUid6 rowid, and rowid_imp links it to the impegnativa's Id.
		/// </summary>
		private List<cart_righe_impegnative> ConvertToCartRigheImpegnative(Impegnativa impegnativa)
		{
			try
			{
				List<cart_righe_impegnative> lista = new List<cart_righe_impegnative>();
				// aggiungo sia prestazioni sia prodotti
				foreach (RigaImpegnativa dettaglio in impegnativa.ListaIdDettagli)
				{
					if (!dettaglio.Modified)
					{
						// non è una riga che ho modificato. La salto
					}
					else
					{
						try
						{
							cart_righe_impegnative cRigaImpegnativa = new cart_righe_impegnative();
							if (impegnativa.IdPazienteMw != null)
								cRigaImpegnativa.codice = impegnativa.IdPazienteMw.IdStr;
							if (dettaglio.DataAggiornamento.HasValue)
							{
								cRigaImpegnativa.data_upd = dettaglio.DataAggiornamento.Value;
								cRigaImpegnativa.time_last = dettaglio.DataAggiornamento.Value;
							}
							cRigaImpegnativa.data_upd = DateTime.Now;
							cRigaImpegnativa.time_last = DateTime.Now;
							cRigaImpegnativa.rowid_tar = dettaglio.IdPrescrizione;
							if (dettaglio.NumeroConfezioni.HasValue)
								cRigaImpegnativa.num_pezzi = dettaglio.NumeroConfezioni.Value;
							if (string.IsNullOrEmpty(dettaglio.Id))
								cRigaImpegnativa.rowid = PrinoMexUtility.getUid6();
							else
								cRigaImpegnativa.rowid = dettaglio.Id;
							cRigaImpegnativa.rowid_imp = impegnativa.Id;
							cRigaImpegnativa.num_ordine = dettaglio.PrescrizioneNumero;
							lista.Add(cRigaImpegnativa);
						}
						catch (Exception ex)
						{
							logger.Error(this, ex);
						}
					}
				}
				return lista;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Therapy row. data_upd falls back from DataAggiornamento to the prescription date to now.
		/// te_fascia is set only for bands "C", "A", "X" and "H", while te_fascia_o takes
		/// FasciaOriginale or, when that is empty, Fascia. A missing IdMedico makes the method
		/// return null.
		/// </summary>
		public cart_terap ConvertToCartTerap(Terapia terap)
		{
			try
			{
				cart_terap cTera = new cart_terap();
				if (terap.ATC != null)
					cTera.co_atc = terap.ATC.CodiceAtc;
				cTera.co_codifa = terap.CodiceMinsan;
				cTera.co_des = terap.Nome;
				if (terap.EsenzioneTerapia != null)
				{
					cTera.cod_ese = terap.EsenzioneTerapia.Codice;
					cTera.num_ese = terap.EsenzioneTerapia.Numero;
					cTera.te_ese = terap.EsenzioneTerapia.Sigla;
				}
				if (terap.IdPazienteMw != null)
					cTera.codice = terap.IdPazienteMw.IdStr;
				if (terap.DataFine.HasValue)
					cTera.data_fine = terap.DataFine.Value.ToString("dd/MM/yyyy");
				if (terap.DataPrecrizione.HasValue)
				{
					cTera.data_open = terap.DataPrecrizione.Value;
					cTera.ora = terap.DataPrecrizione.Value.ToString("HH:mm");
				}
				else
				{
					cTera.data_open = DateTime.Now;
					cTera.ora = cTera.data_open.ToString("HH:mm");
				}
				if (terap.DataAggiornamento.HasValue)
					cTera.data_upd = terap.DataAggiornamento.Value;
				else if (terap.DataPrecrizione.HasValue)
					cTera.data_upd = terap.DataPrecrizione.Value;
				else
					cTera.data_upd = DateTime.Now;
				cTera.time_last = cTera.data_upd;
				cTera.durata = terap.Durata;
				decimal prezzo;
				if (decimal.TryParse(terap.Prezzo, out prezzo))
					cTera.euro = prezzo;
				cTera.indotto = terap.CodiceMwIndotto;
				cTera.pb_code = terap.IdProblema;
				cTera.po_des = terap.Posologia;
				cTera.rowid = terap.Id;
				cTera.somm_die = terap.SomministrazioneGiornaliera;
				if (terap.Stampato.HasValue)
				{
					if (terap.Stampato.Value)
						cTera.stampato = "1";
					else
						cTera.stampato = "0";
				}
				if (terap.Principio_Attivo != null)
					cTera.te_attivo = terap.Principio_Attivo.CodicePrincipioAttivo;
				if (terap.CodiceMwContinuativo == "C")
					cTera.te_c_flag = terap.CodiceMwContinuativo;
				if (terap.Fascia == "C")
				{
					cTera.te_fascia = terap.Fascia;
				}
				else if (terap.Fascia == "A" && !string.IsNullOrEmpty(terap.NotaSSN))
				{
					cTera.te_fascia = terap.Fascia;
				}
				else if (terap.Fascia == "A")
				{
					cTera.te_fascia = terap.Fascia;
				}
				else if (terap.Fascia == "X" || terap.Fascia == "H")
					cTera.te_fascia = terap.Fascia;
				if (string.IsNullOrEmpty(terap.FasciaOriginale))
				{
					cTera.te_fascia_o = terap.Fascia;
				}
				else
				{
					cTera.te_fascia_o = terap.FasciaOriginale;
				}
				cTera.te_tipo = terap.TipoFinale;
				cTera.userid = terap.IdMedico.IdStr;
				cTera.te_npezzi = terap.Quantita.ToString();
				cTera.te_tipo_o = terap.TipoIniziale;
				cTera.ur_pb_id = terap.IdProblemaOriginale;
				cTera.unita_per_somm = terap.UnitaPerSomministrazione;
				if (terap.Tipo_Durata_Mw.HasValue)
					cTera.tipo_durata = Utils.TipoDurataTerapiaToString(terap.Tipo_Durata_Mw.Value);
				// co_prezzo starts as "N" or a single space and gets "C" appended for a
				// continuation: not substitutable plus continuation gives "NC", neither gives " ".
				if (terap.NonSostituibile)
					cTera.co_prezzo = "N";
				else
					cTera.co_prezzo = " ";
				if (terap.Continuazione)
					cTera.co_prezzo += "C";
				cTera.te_query = terap.Raggruppa;
				return cTera;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Vaccine row. data_open falls back from DataRegistrazione to DataEsecuzione to
		/// DataAggiornamento to now, while data_upd prefers DataAggiornamento first. ora holds
		/// CodiceCatRischio, not a time. A virtual row for the responsible doctor is built only
		/// when that doctor's id is non-empty, and it points back to the vaccine rowid through
		/// virtual_sub_id.
		/// </summary>
		public KeyValuePair<cart_vaccini, cart_virtual> ConvertToCartVaccini(Vaccino vaccino)
		{
			try
			{
				cart_vaccini cVacc = new cart_vaccini();
				if (vaccino.IdPazienteMw != null)
					cVacc.codice = vaccino.IdPazienteMw.IdStr;
				if (vaccino.DataRegistrazione.HasValue)
				{
					cVacc.data_open = vaccino.DataRegistrazione.Value;
				}
				else if (vaccino.DataEsecuzione.HasValue)
				{
					cVacc.data_open = vaccino.DataEsecuzione.Value;
				}
				else if (vaccino.DataAggiornamento.HasValue)
				{
					cVacc.data_open = vaccino.DataAggiornamento.Value;
				}
				else
				{
					cVacc.data_open = DateTime.Now;
				}
				cVacc.ora = vaccino.CodiceCatRischio;
				if (vaccino.DataAggiornamento.HasValue)
				{
					cVacc.data_upd = vaccino.DataAggiornamento.Value;
					cVacc.time_last = vaccino.DataAggiornamento.Value;
				}
				else if (vaccino.DataRegistrazione.HasValue)
				{
					cVacc.data_upd = vaccino.DataRegistrazione.Value;
					cVacc.time_last = vaccino.DataRegistrazione.Value;
				}
				else if (vaccino.DataEsecuzione.HasValue)
				{
					cVacc.data_upd = vaccino.DataEsecuzione.Value;
					cVacc.time_last = vaccino.DataEsecuzione.Value;
				}
				else
				{
					cVacc.data_upd = DateTime.Now;
					cVacc.time_last = DateTime.Now;
				}
				cVacc.rowid = vaccino.Id;
				cVacc.userid = vaccino.IdMedico.IdStr;
				cVacc.pb_code = vaccino.CodiceProblema;
				cVacc.va_tipo = vaccino.Nome;
				cVacc.va_note = vaccino.Note;
				cVacc.va_data = vaccino.DataEsecuzione;
				cVacc.va_scad = vaccino.DataScadenza;
				int val;
				// Richiesta is stored only when it parses as an integer.
				if (int.TryParse(vaccino.Richiesta, out val))
					cVacc.va_rich = val;
				cVacc.va_code = vaccino.CodiceVaccino;
				cVacc.co_codifa = vaccino.CodiceCodifa;
				cVacc.co_des = vaccino.Descrizione;
				cVacc.fatto_io = Utils.LuogoEsecuzioneVaccinoToString(vaccino.Luogo, vaccino.FornitoDaAsl);
				cVacc.dose = vaccino.Dose;
				cVacc.lotto = vaccino.Lotto;
				cVacc.flag_reazioni_avverse = vaccino.FlagReazioniAvverse;
				cart_virtual cVirt = null;
				if (vaccino.IdMedicoResponsabile != null)
				{
					if (!string.IsNullOrEmpty(vaccino.IdMedicoResponsabile.IdStr))
					{
						cVirt = new cart_virtual();
						if (vaccino.IdPazienteMw != null)
							cVirt.codice = vaccino.IdPazienteMw.IdStr;
						cVirt.data_open = cVacc.data_open;
						cVirt.data_upd = cVacc.data_upd;
						cVirt.item_id = "id_inoculatore_mw";
						cVirt.ora = cVacc.data_open.ToString("HH:mm");
						cVirt.rowid = PrinoMexUtility.getUid6();
						cVirt.time_last = cVirt.data_upd;
						cVirt.userid = cVacc.userid;
						cVirt.valore = vaccino.IdMedicoResponsabile.IdStr;
						cVirt.virtual_id = "vaccino";
						cVirt.virtual_sub_id = cVacc.rowid;
					}
				}
				return new KeyValuePair<cart_vaccini, cart_virtual>(cVacc, cVirt);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return new KeyValuePair<cart_vaccini, cart_virtual>(null, null);
			}
		}

		/// <summary>
		/// Visit row; dates with a year of 1970 or earlier, including an unset DateTime, are
		/// replaced by the current time.
		/// </summary>
		public cart_visite ConvertToCartVisite(Visita visita)
		{
			try
			{
				cart_visite cVis = new cart_visite();
				if (visita.IdPaziente != null)
					cVis.codice = visita.IdPaziente.IdStr;
				if (visita.DataEffettuazione.Year > 1970)
					cVis.data_open = visita.DataEffettuazione;
				else
					cVis.data_open = DateTime.Now;
				if (visita.DataAggiornamento.Year > 1970)
				{
					cVis.data_upd = visita.DataAggiornamento;
					cVis.time_last = visita.DataAggiornamento;
				}
				else
				{
					cVis.data_upd = DateTime.Now;
					cVis.time_last = DateTime.Now;
				}
				cVis.rowid = visita.Id;
				cVis.ora = cVis.data_open.ToString("HH:mm");
				if (visita.IdMedico != null)
					cVis.userid = visita.IdMedico.IdStr;
				cVis.tipo = visita.IdPrestazioneOvisita;
				return cVis;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds a famiglie row; code_capo is filled only when the caller says the patient is the
		/// head of the family.
		/// </summary>
		private famiglie GetFamiglia(Beans.Famiglia FamigliaPaziente, string idMedico, bool conCodeCapo)
		{
			famiglie nuovaFamig = new famiglie();
			nuovaFamig.cod_fam = FamigliaPaziente.Id;
			if (conCodeCapo)
				nuovaFamig.code_capo = FamigliaPaziente.IdCapoFamiglia;
			nuovaFamig.notafam = FamigliaPaziente.Info;
			if (FamigliaPaziente.DataAggiornamento.HasValue)
			{
				nuovaFamig.data_upd = FamigliaPaziente.DataAggiornamento.Value;
				nuovaFamig.time_last = FamigliaPaziente.DataAggiornamento.Value;
			}
			else
			{
				DateTime date = DateTime.Now;
				nuovaFamig.data_upd = date;
				nuovaFamig.time_last = date;
			}
			nuovaFamig.userid = idMedico;
			return nuovaFamig;
		}

		/// <summary>
		/// Checks the family against the database first. Unknown family: a new row is returned,
		/// with the patient as head when its id equals IdCapoFamiglia. Known family without a head
		/// while this patient is the head: the head is updated directly through the adapter and
		/// null is returned, so no famiglie row is added. That update happens during conversion,
		/// before Traduci finishes or returns rows.
		/// </summary>
		public famiglie ConvertToFamiglie(PazienteMW paziente)
		{
			try
			{
				famiglie retVal = null;
				if (paziente.FamigliaPaziente != null)
				{
					if (!string.IsNullOrEmpty(paziente.FamigliaPaziente.Id))
					{
						Famiglia FamigliaPaziente = familyAdapter.GetFamigliaByID(paziente.FamigliaPaziente.Id);
						if (FamigliaPaziente == null)
						{
							if (paziente.IdMw.IdStr == paziente.FamigliaPaziente.IdCapoFamiglia)//se sono il capo-famiglia lo aggiungo nel campo code_capo
							{
								retVal = GetFamiglia(paziente.FamigliaPaziente, paziente.Medico.IdMw.IdStr, true);
							}
							else
							{
								retVal = GetFamiglia(paziente.FamigliaPaziente, paziente.Medico.IdMw.IdStr, false);
							}
						}
						else
						{
							if (string.IsNullOrEmpty(FamigliaPaziente.IdCapoFamiglia))
							{
								if (paziente.IdMw.IdStr == paziente.FamigliaPaziente.IdCapoFamiglia)//se sono il capo-famiglia lo aggiungo nel campo code_capo
								{
									familyAdapter.UpdateCapoFamiglia(paziente.FamigliaPaziente.Id, paziente.FamigliaPaziente.IdCapoFamiglia);
								}
							}
						}
					}
				}
				return retVal;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the patient's detail row with a fresh rowid and current dates. Both pa_cit and
		/// comu_resid come from the residence municipality. Both provinces fall back to the
		/// municipality's province when empty. Errors return null.
		/// </summary>
		public nos_002 ConvertToNos002(PazienteMW paziente)
		{
			try
			{
				nos_002 retVal = new nos_002();
				retVal.codice = paziente.IdMw.IdStr;
				DateTime date = DateTime.Now;
				retVal.data_upd = date;
				retVal.time_last = date;
				retVal.data_open = date;
				retVal.rowid = PrinoMexUtility.getUid6();
				retVal.ora = retVal.data_open.ToString("HH:mm");
				if (paziente.IDTitolare != null)
				{
					retVal.pa_medi = paziente.IDTitolare.IdStr;
					retVal.userid = paziente.IDTitolare.IdStr;
				}
				else if (paziente.Medico != null)
				{
					retVal.pa_medi = paziente.Medico.IdMw.IdStr;
					retVal.userid = paziente.Medico.IdMw.IdStr;
				}
				if (paziente.Residenza != null)
				{
					if (paziente.Residenza.Comune != null)
					{
						retVal.pa_cit = paziente.Residenza.Comune.Nome;
						retVal.pa_cit_codice = paziente.Residenza.Comune.CodiceIstat;
						retVal.comu_resid = paziente.Residenza.Comune.Nome;
						retVal.resid_codice = paziente.Residenza.Comune.CodiceIstat;
					}
					retVal.resid_cap = paziente.Residenza.Cap;
					retVal.resid_indi = paziente.Residenza.Via;
					retVal.resid_pro = paziente.Residenza.Provincia;
					if (string.IsNullOrEmpty(retVal.resid_pro) && paziente.Residenza.Comune != null)
						retVal.resid_pro = paziente.Residenza.Comune.Provincia;
					retVal.resid_civico = paziente.Residenza.Numero;
				}

				if (paziente.Domicilio != null)
				{
					retVal.pa_ind = paziente.Domicilio.Via;
					retVal.pa_cap = paziente.Domicilio.Cap;
					//Popolo il campo con info sul Comune di Domicilio del Paziente
					retVal.pa_pro = paziente.Domicilio.Provincia;
					if (string.IsNullOrEmpty(retVal.pa_pro) && paziente.Domicilio.Comune != null)
						retVal.pa_pro = paziente.Domicilio.Comune.Provincia;
				}
				retVal.pa_tel = paziente.Telefono;
				retVal.pa_istr = paziente.Istruzione;
				retVal.pa_uslcode = paziente.CodiceSanitario;
				retVal.pa_sermil = paziente.ServizioMilitare;
				retVal.pa_flash = paziente.Flash;
				retVal.pa_sciv = paziente.StatoCivile;
				retVal.pa_dscelta = paziente.MmgDataScelta;
				retVal.pa_drevoca = paziente.MmgDataRevoca;
				// cod_fam is copied even when ConvertToFamiglie adds no famiglie row, so the
				// patient still points at an existing family.
				if (paziente.FamigliaPaziente != null)
					if (paziente.FamigliaPaziente.Id != null)
						retVal.cod_fam = paziente.FamigliaPaziente.Id;
				if (paziente.Referente != null)
				{
					// Name and surname are joined with one space: "A" and "B" give "A B", and a
					// null surname leaves a trailing space.
					retVal.refer_1_nome_cogn = paziente.Referente.Nome + " " + paziente.Referente.Cognome;
					if (paziente.Referente.Residenza != null)
						retVal.refer_1_indirizzo = paziente.Referente.Residenza.Via;
					retVal.refer_1_telefono = paziente.Referente.Telefono;
				}
				retVal.email = paziente.Email;
				retVal.tel_cell = paziente.Cellulare;
				retVal.motivo_revoca = Utils.ConvertStatoRevoca(paziente.StatoRevoca);
				if (paziente.Assistenza != null)
				{
					retVal.pa_usl = paziente.Assistenza.Codice;
					retVal.pa_usl_pro = paziente.Assistenza.Provincia;
					retVal.pa_usl_distr = paziente.Assistenza.Distretto;
				}
				if (paziente.Appartenenza != null)
				{
					retVal.app_usl = paziente.Appartenenza.Codice;
					retVal.app_usl_pro = paziente.Appartenenza.Provincia;
					retVal.app_usl_distr = paziente.Appartenenza.Distretto;
				}
				return retVal;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Builds the patient master row with current dates; userid comes from IDTitolare, else the
		/// doctor's IdMw. sesso is "M" only for Maschile and "F" otherwise; the language code is
		/// "DE" only for Tedesco and "IT" otherwise. Errors return null, which makes Traduci abort.
		/// </summary>
		public pazienti ConvertToPazienti(PazienteMW paziente)
		{
			try
			{
				pazienti retVal = new pazienti();
				retVal.codice = paziente.IdMw.IdStr;
				DateTime date = DateTime.Now;
				retVal.data_upd = date;
				retVal.time_last = date;
				retVal.data_open = date;
				if (paziente.IDTitolare != null)
					retVal.userid = paziente.IDTitolare.IdStr;
				else if (paziente.Medico != null)
					retVal.userid = paziente.Medico.IdMw.IdStr;
				retVal.codice_fiscale = paziente.CodiceFiscale;
				retVal.cognome = paziente.Cognome;
				retVal.comune_di_nascita = paziente.ComuneNascita;
				retVal.codice_comune_nasc = paziente.CodiceComuneNascita;
				if (paziente.Decesso != null)
					retVal.decesso = paziente.Decesso.Data;
				retVal.external_code = paziente.IdEsterno;
				retVal.nascita = paziente.DataNascita;
				retVal.nome = paziente.Nome;
				if (paziente.Decesso != null)
					retVal.ora_decesso = paziente.Decesso.Data.ToString("HH:mm");
				retVal.provincia_nascita = paziente.ProvinciaNascita;
				retVal.sesso = paziente.Sesso == Sesso.Maschile ? "M" : "F";
				retVal.titolo = paziente.Titolo;
				if (paziente.Decesso != null)
				{
					retVal.pa_cmorte = paziente.Decesso.Descrizione;
					retVal.pa_codmor = paziente.Decesso.CodiceCausa;
				}
				retVal.pa_convenzione = Utils.ConvertConvenzione(paziente.TipoConvenzione);
				retVal.pa_cod_lingua = paziente.Lingua == Lingua.Tedesco ? "DE" : "IT";
				// Privacy levels map to null, "1", "2" and "3"; a level outside these four leaves
				// prv_autorizz unset.
				if (paziente.LivelloPrivacy == LivelloPrivacy.NonImpostato)
					retVal.prv_autorizz = null;
				else if (paziente.LivelloPrivacy == LivelloPrivacy.SoloMedicoCurante)
					retVal.prv_autorizz = "1";
				else if (paziente.LivelloPrivacy == LivelloPrivacy.MedicoCuranteEReparto)
					retVal.prv_autorizz = "2";
				else if (paziente.LivelloPrivacy == LivelloPrivacy.TutteLeFunzioni)
					retVal.prv_autorizz = "3";
				retVal.prv_nota = paziente.NotaPrivacy;
				return retVal;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Option row whose value is username and password joined by pipes, with the third segment
		/// left empty so the text ends in "|".
		/// </summary>
		public user_opzioni ConvertToUserOpzioni(IUser utente)
		{
			try
			{
				user_opzioni retVal = new user_opzioni();
				retVal.userid = utente.IdMw.IdStr;
				retVal.opzione = "PSSP_RRS_9";
				// tutto concatenato rrnetusername|psw|codraggruppamento separati da pipe
				retVal.valore = utente.RrsnetUsername + "|" + utente.RrsnetPassword + "|";
				DateTime date = DateTime.Now;
				retVal.data_upd = date;
				retVal.time_last = date;
				return retVal;
			}
			catch(Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// User row with current dates, a 90-day password duration and the provisional flag "S" or
		/// "N". Domicilio and its Comune are dereferenced without checks, so a user missing either
		/// is logged and returns null.
		/// </summary>
		public users ConvertToUsers(IUser utente, bool pwdProvvisoria)
		{
			try
			{
				users retVal = new users();
				DateTime date = DateTime.Now;
				retVal.datalog = date;
				retVal.datapass = date;
				retVal.nomepass = utente.Username;
				retVal.nomeuser = utente.Nome;
				retVal.oralog = date.ToString("HH:mm");
				retVal.userid = utente.IdMw.IdStr;
				retVal.tipo_utente = Utils.TipoUtenteToString(utente.Tipo);
				retVal.codice_regionale = utente.CodiceRegionale;
				retVal.indirizzo = utente.Domicilio.Via;
				retVal.citta = utente.Domicilio.Comune.Nome;
				retVal.cap = utente.Domicilio.Cap;
				retVal.provincia = utente.Domicilio.Provincia;
				retVal.telefono = utente.Telefono;
				retVal.ut_cf = utente.CodiceFiscale;
				retVal.ut_pi = utente.PartitaIva;
				retVal.ut_usl = utente.CodiceAsl;
				retVal.data_upd = date;
				retVal.time_last = date;
				if (utente.SonoOspite)
					retVal.sono_ospite = "S";
				retVal.email = utente.Email;
				retVal.cognomeuser = utente.Cognome;
				retVal.durata_pwd = 90;
				if (pwdProvvisoria)
					retVal.provvisoria_pwd = "S";
				else
					retVal.provvisoria_pwd = "N";
				retVal.time_accesso = date;
				retVal.civico = utente.Domicilio.Numero;
				retVal.tel_cell = utente.Cellulare;
				retVal.distretto_usl = utente.CodiceDistretto;
				return retVal;
			}
			catch(Exception ex)
			{
				logger.Error(this, ex);
				return null;
			}
		}

		/// <summary>
		/// Collects virtual rows keyed by fixed codes. Name, surname, residence, domicile and email
		/// get a row holding the full text only when longer than their column length; health card
		/// fields and the flash flag get a row whenever present. External identifiers each get a
		/// fresh rowid. Returns null when nothing was collected.
		/// </summary>
		List<cart_virtual> SetCartVirtual(IPaziente paz)
		{
			Dictionary<string, cart_virtual> retVal = new Dictionary<string, cart_virtual>();
			MilleModelLenght mModelLengh = new MilleModelLenght(_paramDbMillewin);
			string idTitolare = null;
			PazienteMW pazMw = paz as PazienteMW;
			if (paz.IDTitolare != null)
				idTitolare = paz.IDTitolare.IdStr;
			else if (pazMw != null && pazMw.Medico != null && pazMw.Medico.IdMw != null)
				idTitolare = pazMw.Medico.IdMw.IdStr;
			if (!string.IsNullOrEmpty(paz.Nome))
			{
				// Example: if the length helper reports 30 for pazienti.nome and the name has 35
				// characters, a row carrying all 35 characters is added.
				if (paz.Nome.Length > mModelLengh.GetLenght<pazienti>("nome"))
				{
					cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "171209N", "171209N", paz.Nome);
					retVal.Add("171209N", virtTMP);
				}
			}
			if (!string.IsNullOrEmpty(paz.Cognome))
			{
				if (paz.Cognome.Length > mModelLengh.GetLenght<pazienti>("cognome"))
				{
					cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "171209C", "171209C", paz.Cognome);
					retVal.Add("171209C", virtTMP);
				}
			}
			if (paz.Residenza != null)
			{
				if (!string.IsNullOrEmpty(paz.Residenza.Via))
				{
					if (paz.Residenza.Via.Length > mModelLengh.GetLenght<nos_002>("resid_indi"))	
					{
						cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "171209D", "171209D", paz.Residenza.Via);
						retVal.Add("171209D", virtTMP);
					}
				}
			}
			if (paz.Domicilio != null)
			{
				if (!string.IsNullOrEmpty(paz.Domicilio.Via))
				{
					if (paz.Domicilio.Via.Length > mModelLengh.GetLenght<nos_002>("pa_ind"))
					{
						cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "171209R", "171209R", paz.Domicilio.Via);
						retVal.Add("171209R", virtTMP);
					}
				}
			}
			if (!string.IsNullOrEmpty(paz.Email))
			{
				if (paz.Email.Length > mModelLengh.GetLenght<nos_002>("email"))
				{
					cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "171209E", "171209E", paz.Email);
					retVal.Add("171209E", virtTMP);
				}
			}

			if (!string.IsNullOrEmpty(paz.CodiceTesseraSanitaria))
			{
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "TMRTSSR", "team_numero_tessera", paz.CodiceTesseraSanitaria);
				retVal.Add("TMRTSSR", virtTMP);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoPersonaleTessera))
			{
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "TMTVPRS", "team_codice_identificativo_perso", paz.IdentificativoPersonaleTessera);
				retVal.Add("TMTVPRS", virtTMP);
			}
			if (!string.IsNullOrEmpty(paz.CodiceNazioneTessera))
			{
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "TMDCNZN", "team_codice_nazione", paz.CodiceNazioneTessera);
				retVal.Add("TMDCNZN", virtTMP);
			}
			if (!string.IsNullOrEmpty(paz.IdentificativoIstituzioneTessera))
			{
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "TMTVSTT", "team_codice_identificativo_istit", paz.IdentificativoIstituzioneTessera);
				retVal.Add("TMTVSTT", virtTMP);
			}
			if (paz.ScadenzaTesseraSantiaria.HasValue)
			{
				// Formatted with the invariant culture, so the separator stays "/" regardless of
				// the machine's culture.
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "TMSCDNZ", "team_data_scadenza", paz.ScadenzaTesseraSantiaria.Value.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
				retVal.Add("TMSCDNZ", virtTMP);
			}
			if (!string.IsNullOrEmpty(paz.Flash))
			{
				// Only the presence of flash text is recorded, as "1"; the text itself goes to
				// nos_002.pa_flash.
				cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, "AVFLSH", "avflsh", "1");
				retVal.Add("AVFLSH", virtTMP);
			}
			if (paz.IdentificativoEsterno != null)
			{
				foreach (KeyValuePair<string, string> item in paz.IdentificativoEsterno)
				{
					cart_virtual virtTMP = CreateRowCartVirtual(paz.IdMw.IdStr, idTitolare, PrinoMexUtility.getUid6(), "identificativo", item.Value, "identificativo_privato", item.Key);
					// The dictionary key prefixes the identifier's own key, so two identifiers
					// with the same key would make Add throw.
					retVal.Add("identificativo " + item.Key, virtTMP);
				}
			}
			if (retVal.Count > 0)
			{
				List<cart_virtual> listValues = new List<cart_virtual>();
				foreach (KeyValuePair<string, cart_virtual> item in retVal)
				{
					if (item.Value != null)
					{
						listValues.Add(item.Value);
					}
				}
				return listValues;
			}
			else
				return null;
		}

		/// <summary>
		/// Builds a system option row under virtual_id "sys_option" and sub id "sys". nuovoId
		/// becomes the rowid, so callers passing a fixed code give that row a fixed rowid.
		/// </summary>
		cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore)
		{
			cart_virtual retVal = new cart_virtual();
			retVal.codice = idPaz;
			DateTime now = DateTime.Now;
			retVal.data_open = now;
			retVal.data_upd = now;
			retVal.time_last = now;
			retVal.rowid = nuovoId;
			retVal.ora = now.ToString("HH:mm");
			retVal.userid = idMedico;
			retVal.virtual_id = "sys_option";
			retVal.virtual_sub_id = "sys";
			retVal.item_id = item_id;
			retVal.valore = valore;
			return retVal;
		}

		/// <summary>
		/// Same as the shorter overload, but the caller chooses virtual_id and virtual_sub_id.
		/// </summary>
		cart_virtual CreateRowCartVirtual(string idPaz, string idMedico, string nuovoId, string item_id, string valore, string virt_id, string sub_id)
		{
			cart_virtual retVal = new cart_virtual();
			retVal.codice = idPaz;
			DateTime now = DateTime.Now;
			retVal.data_open = now;
			retVal.data_upd = now;
			retVal.time_last = now;
			retVal.rowid = nuovoId;
			retVal.ora = now.ToString("HH:mm");
			retVal.userid = idMedico;
			retVal.virtual_id = virt_id;
			retVal.virtual_sub_id = sub_id;
			retVal.item_id = item_id;
			retVal.valore = valore;
			return retVal;
		}

		/// <summary>
		/// Matches pb_code "01" with the name compared after ToLower: "VARIE" matches, while "Varie
		/// " with a trailing space does not.
		/// </summary>
		bool ContainsProblemaVarie(List<cart_pazpbl> pazProblemi_model)
		{
			bool retVal = false;
			foreach (cart_pazpbl pbl in pazProblemi_model)
			{
				if (!string.IsNullOrEmpty(pbl.pb_code) && !string.IsNullOrEmpty(pbl.nome_pbl))
				{
					if (pbl.pb_code == "01" && pbl.nome_pbl.ToLower() == "varie")
					{
						retVal = true;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Default problem row with current dates, a fresh rowid, status "A" and code "01";
		/// data_registr equals data_open.
		/// </summary>
		cart_pazpbl AddProblemaVarie(string codicePaziente, string UserId)
		{
			cart_pazpbl retVal = new cart_pazpbl();
			retVal.data_open = DateTime.Now;
			retVal.data_upd = retVal.data_open;
			retVal.time_last = retVal.data_open;
			retVal.data_registr = retVal.data_open;
			retVal.ora = retVal.data_open.ToString("HH:mm");
			retVal.codice = codicePaziente;
			retVal.rowid = PrinoMexUtility.getUid6();
			retVal.userid = UserId;
			retVal.nome_pbl = "Varie";
			retVal.pb_status = "A";
			retVal.pb_code = "01";
			return retVal;
		}

		/// <summary>
		/// Matches pb_code "02" with the name compared after ToLower, so capitalisation differences
		/// still match.
		/// </summary>
		bool ContainsProblemaProcedurePrevenzione(List<cart_pazpbl> pazProblemi_model)
		{
			bool retVal = false;
			foreach (cart_pazpbl pbl in pazProblemi_model)
			{
				if (!string.IsNullOrEmpty(pbl.pb_code) && !string.IsNullOrEmpty(pbl.nome_pbl))
				{
					if (pbl.pb_code == "02" && pbl.nome_pbl.ToLower() == "procedure di prevenzione")
					{
						retVal = true;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Default problem row with code "02", built the same way as AddProblemaVarie.
		/// </summary>
		cart_pazpbl AddProblemaProcedurePrevenzione(string codicePaziente, string UserId)
		{
			cart_pazpbl retVal = new cart_pazpbl();
			retVal.data_open = DateTime.Now;
			retVal.data_upd = retVal.data_open;
			retVal.time_last = retVal.data_open;
			retVal.data_registr = retVal.data_open;
			retVal.ora = retVal.data_open.ToString("HH:mm");
			retVal.codice = codicePaziente;
			retVal.rowid = PrinoMexUtility.getUid6();
			retVal.userid = UserId;
			retVal.nome_pbl = "Procedure di prevenzione";
			retVal.pb_status = "A";
			retVal.pb_code = "02";
			return retVal;
		}
	}
}
