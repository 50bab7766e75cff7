/*
 * Converts patient exemption records between the cart_paz_ese table and Esenzione objects. Every
 * query ends in GetEsenzioni, which builds SQL text with an optional join on nos_002 plus a list
 * of criteria. It then maps each row with Mappa(cart_paz_ese), which derives Disattivata from the
 * expiry date or a lowercase sigla_si. Writing reverses this: Mappa(Esenzione) lowercases the
 * sigla of a disabled exemption, and GetDbModel can add a second, convention row whose code starts
 * with an underscore, which GetEsenzioni always filters out. Store and Insert save through
 * SaveOnDb, and Delete removes rows matched on patient code and rowid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MilleBridge;
using MilleBridge.DBModel;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter.Abstract;
using Utility;
using log4net;
using Beans;
using Beans.Beans;
using Elvetia.SqlFilter.Criterion;
using System.Data;
using Beans.Interface;

namespace MilleBridge.Adapter
{
	public class EsenzioniPrescrAdapter : AbstractAdapter, IEsenzioniPrescrAdapter<Esenzione>
	{
		private static ILog logger = LogManager.GetLogger
		(typeof(EsenzioniPrescrAdapter));

		public EsenzioniPrescrAdapter(DBConnectionParams BackEnd)
			: base(BackEnd)
		{ }

        /// <summary>
        /// Needs a non-empty id and patient code, and matches on rowid and codice together. Any
        /// number of matches is accepted and the first is returned; no match gives null. Exceptions
        /// are logged and rethrown.
        /// </summary>
        public Esenzione GetEsenzioneByID(string idEsenzione, string codicePaziente)
        {
            try
            {
                Esenzione retVal = null;
                if (!String.IsNullOrEmpty(idEsenzione) && !String.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(idEsenzione))
                    {
                        criteria.Add(Restrictions.Eq("rowid", DbType.String, idEsenzione));
                    }
                    if (!String.IsNullOrEmpty(codicePaziente))
                    {
                        criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    ICriterion criterion = null;
                    criterion = Restrictions.And(criteria.ToArray());

                    List<cart_paz_ese> paz_ese = Storage.LoadData<cart_paz_ese>(criterion);
                    if (paz_ese.Count > 0)
                    {
                        retVal = Mappa(paz_ese[0]);
                    }

                }
                return retVal;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            } 
        }

        /// <summary>
        /// A blank or whitespace-only code means no patient filter; otherwise the code becomes a
        /// one-element list for GetEsenzioni, with no doctor and no exemption-code filter.
        /// </summary>
        public List<Esenzione> GetEsenzioniByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloAttive, bool soloScadute)
        {
            List<string> codicePazienti = null;
            if (!string.IsNullOrWhiteSpace(codicePaziente))
            {
                codicePazienti = new List<string> { codicePaziente };
            }
            return GetEsenzioni(null, codicePazienti, dataAggiornamento, soloAttive, soloScadute, null);
        }

        /// <summary>
        /// The base query reads cart_paz_ese under alias n, so every criterion names its column
        /// with the n. prefix. All filters are joined by And.
        /// </summary>
        public List<Esenzione> GetEsenzioni(IIdMw idMedico, List<string> codicePaziente, DateTime? dataAggiornamento, bool soloAttive, bool soloScadute, List<string> codiciEsenzioni)
        {
            try
            {
                List<Esenzione> retVal = new List<Esenzione>();
                List<ICriterion> criteria = new List<ICriterion>();

                string sql = "SELECT n.* from cart_paz_ese n ";
                // The doctor filter needs the join with nos_002 on patient code, and keeps
                // exemptions of patients whose pa_medi equals the doctor id.
                if (idMedico != null && !string.IsNullOrWhiteSpace(idMedico.IdStr))
                {
                    sql += " join nos_002 nos ON nos.codice = n.codice ";
                    criteria.Add(Restrictions.Eq("nos.pa_medi", DbType.String, idMedico.IdStr));
                }
                // An empty list adds no In filter, so it behaves like null instead of matching
                // nothing.
                if (codicePaziente != null)
                {
                    List<object> lo = new List<object>();
                    foreach (string codPaziente in codicePaziente)
                    {
                        lo.Add(codPaziente);
                    }
                    if (lo.Count > 0)
                    {
                        criteria.Add(Restrictions.In("n.codice", DbType.String, lo));
                    }
                }
                if (dataAggiornamento != null)
                {
                    criteria.Add(Restrictions.Gt("n.data_upd", DbType.DateTime, dataAggiornamento.Value));
                }
                // Active means no expiry or an expiry after now, together with a sigla_si whose
                // ASCII code is below 96. Uppercase letters pass (A is 65, Z is 90) and lowercase
                // ones fail (a is 97), which is how Mappa(Esenzione) marks disabled exemptions.
                if (soloAttive)
                {
                    ComposableCriterion or = Restrictions.IsNull("n.dscdese");
                    or.Or(Restrictions.Gt("n.dscdese", DbType.Date, DateTime.Now));
                    or.And(Restrictions.Lt("ascii(n.sigla_si)", DbType.Int32, 96));
                    criteria.Add(or);
                }
                // Expired means dscdese before now, so a null expiry does not match. Setting both
                // flags adds both filters.
                if (soloScadute)
                {
                    criteria.Add(Restrictions.Lt("n.dscdese", DbType.Date, DateTime.Now));
                }
                if (codiciEsenzioni != null)
                {
                    List<object> lo = new List<object>();
                    foreach (string codEsenzione in codiciEsenzioni)
                    {
                        lo.Add(codEsenzione);
                    }
                    if (lo.Count > 0)
                    {
                        criteria.Add(Restrictions.In("n.cod_ese", DbType.String, lo));
                    }
                }

                // Codes that start with a literal underscore are always excluded, because the
                // backslash escapes the underscore wildcard. Such codes are the convention rows
                // built by GetEsenzioneConvenzione, for example "_ST". Because this filter is
                // always added, the list is never empty.
                criteria.Add(Restrictions.NotLike("n.cod_ese", "\\_%"));
                ICriterion criterion = null;
                // With no other filter, the single NotLike criterion is used as it is.
                if (criteria.Count == 1)
                {
                    criterion = criteria[0];
                }
                else
				{
                    criterion = Restrictions.And(criteria.ToArray());
                }

                List<cart_paz_ese> paz_ese = Storage.LoadData<cart_paz_ese>(sql, criterion);
                if (paz_ese.Count > 0)
                {
                    foreach (cart_paz_ese item in paz_ese)
                    {
                        Esenzione esenzione = Mappa(item);
                        if(esenzione != null)
						{
                            retVal.Add(esenzione);
                        }
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }
		/// <summary>
		/// Covers all patients, optionally only rows updated after the date, with neither the
		/// active nor the expired filter.
		/// </summary>
		public List<Esenzione> GetEsenzioni(DateTime? dataAggiornamento)
		{
            return GetEsenzioniByPatient(null, dataAggiornamento, false, false);
        }


        private Esenzione Mappa(cart_paz_ese cpe)
		{
			try
			{
				Esenzione esenzione = new Esenzione();

                try { esenzione.IdPazienteMw = new IdMwPatient(cpe.codice); }
                catch { esenzione.IdPazienteMw = new IdMwGeneric(cpe.codice); }
				esenzione.DataApertura = cpe.data_open;
				esenzione.DataAggiornamentoCertificato = cpe.data_upd;
				esenzione.Id = cpe.rowid;

				//Inizializza la Data con l'Ora
				string ora = cpe.ora;
				if (!String.IsNullOrEmpty(ora))
				{
					// Hours are added only when ora contains a colon; for example, ora "08:30"
					// moves DataApertura 8 hours and 30 minutes past data_open. If either side
					// fails to parse, the plain data_open is kept.
					if (esenzione.DataApertura != null && ora.Contains(":"))
					{
						int indexOf = ora.IndexOf(":");
						string strOre = ora.Substring(0, indexOf);
						string strMinuti = ora.Substring(indexOf + 1);
						int ore, minuti;
						if (int.TryParse(strOre, out ore) && int.TryParse(strMinuti, out minuti))
						{
							esenzione.DataApertura = esenzione.DataApertura.Value.AddHours(ore);
							esenzione.DataApertura = esenzione.DataApertura.Value.AddMinutes(minuti);
						}
					}
				}

                // A doctor id is built only from a non-empty userid, and a constructor failure
                // leaves IdMedico unset without stopping the mapping.
                try { if (!String.IsNullOrEmpty(cpe.userid)) esenzione.IdMedico = new IdMwUser(cpe.userid); } catch { /*Non siamo riusciti a recuperare IdMedico*/ }
				esenzione.Nome = cpe.motese;
				esenzione.Numero = cpe.numese;
				esenzione.Sigla = cpe.sigla_si;
				esenzione.DataRilascio = cpe.dese;
				esenzione.DataScadenza = cpe.dscdese;
				esenzione.IdProblema = cpe.pb_code;
				esenzione.Codice = cpe.cod_ese;
				esenzione.Icd9 = cpe.cp_code;

				// Disattivata: da gestire per i pazienti che nella farmacia sono stati 'disattivati' e nel cart_paz_ese hanno come sigla_si la stessa sigla ma minuscola
				// In questo caso deve essere segnalato a MW in modo che lo stesso possa disabilitare l'esenzione senza eliminarla completamente
				try
				{
					// Disattivata is set when the expiry lies before the current time, or else
					// when Sigla is non-blank and already all lowercase, for example "x" but not
					// "X". Errors here only log a warning.
					if (esenzione.DataScadenza != null)
					{
						if (DateTime.Now > esenzione.DataScadenza.Value)
						{
							esenzione.Disattivata = true;
						}
					}
					if (!esenzione.Disattivata && !String.IsNullOrWhiteSpace(esenzione.Sigla) && (esenzione.Sigla.ToLowerInvariant() == esenzione.Sigla))
					{
						esenzione.Disattivata = true;
					}
				}
				catch (Exception e) { logger.Warn(e); }

				return esenzione;
			}
			catch (Exception e)
			{
				logger.Error(this, e);
				throw e;
			}
		}

        /// <summary>
        /// data_open uses the first non-null of DataApertura, DataRilascio and
        /// DataAggiornamentoCertificato, otherwise the current time. Any exception, for example a
        /// null Sigla when Disattivata is set, is logged and null is returned.
        /// </summary>
        private cart_paz_ese Mappa(Esenzione esenzione)
        {
            try
            {
                cart_paz_ese cart_paz_ese = new cart_paz_ese();
                cart_paz_ese.cod_ese = esenzione.Codice;
                if (esenzione.IdPazienteMw != null)
                    cart_paz_ese.codice = esenzione.IdPazienteMw.IdStr;
                cart_paz_ese.cp_code = esenzione.Icd9;
                // ora always takes the HH:mm of whichever date became data_open; for example, a
                // DataRilascio at 09:15 gives "09:15".
                if (esenzione.DataApertura != null)
                {
                    cart_paz_ese.data_open = esenzione.DataApertura.Value;
                    cart_paz_ese.ora = esenzione.DataApertura.Value.ToString("HH:mm");
                }
                else if (esenzione.DataRilascio != null)
                {
                    cart_paz_ese.data_open = esenzione.DataRilascio.Value;
                    cart_paz_ese.ora = esenzione.DataRilascio.Value.ToString("HH:mm");
                }
                else if (esenzione.DataAggiornamentoCertificato != null)
                {
                    cart_paz_ese.data_open = esenzione.DataAggiornamentoCertificato.Value;
                    cart_paz_ese.ora = esenzione.DataAggiornamentoCertificato.Value.ToString("HH:mm");
                }
                else
                {
                    cart_paz_ese.data_open = System.DateTime.Now;
                    cart_paz_ese.ora = cart_paz_ese.data_open.ToString("HH:mm");
                }
                // data_upd and time_last always hold the same value: DataAggiornamentoCertificato
                // when set, otherwise the current time, whatever date data_open took.
                if (esenzione.DataAggiornamentoCertificato != null)
                {
                    cart_paz_ese.data_upd = esenzione.DataAggiornamentoCertificato.Value;
                    cart_paz_ese.time_last = esenzione.DataAggiornamentoCertificato.Value;
                }
                else
                {
                    cart_paz_ese.data_upd = System.DateTime.Now;
                    cart_paz_ese.time_last = cart_paz_ese.data_upd;
                }
                cart_paz_ese.dese = esenzione.DataRilascio;
                cart_paz_ese.dscdese = esenzione.DataScadenza;
                cart_paz_ese.motese = esenzione.Nome;
                cart_paz_ese.numese = esenzione.Numero;
                cart_paz_ese.pb_code = esenzione.IdProblema;
                cart_paz_ese.rowid = esenzione.Id;
                cart_paz_ese.sigla_si = esenzione.Sigla;
                cart_paz_ese.userid = esenzione.IdMedico != null ? esenzione.IdMedico.IdStr : null;

                // This is the inverse of the lowercase check in Mappa(cart_paz_ese), and the ascii
                // filter in GetEsenzioni relies on it to leave disabled rows out of active
                // queries.
                if (esenzione.Disattivata)
                {
                    // Disattiva l'esenzione traducendo in minuscolo
                    cart_paz_ese.sigla_si = cart_paz_ese.sigla_si.ToLowerInvariant();
                }

                return cart_paz_ese;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                return null;
            }
        }

		/// <summary>
		/// Builds a convention row with a fresh rowid from getUid6, cod_ese equal to the given
		/// sigla, all dates set to one current time, and the doctor id as userid. motese is chosen
		/// for five known codes, and any other code leaves it unset. Exceptions are logged and give
		/// null.
		/// </summary>
		private cart_paz_ese GetEsenzioneConvenzione(string codice, string idMedico, string sigla)
		{
			try
			{
				cart_paz_ese cart_paz_ese = new cart_paz_ese();
                cart_paz_ese.rowid = MilleBridgeUtility.getUid6();
                cart_paz_ese.cod_ese = sigla;
                cart_paz_ese.codice = codice;
                cart_paz_ese.data_open = System.DateTime.Now;
                cart_paz_ese.ora = cart_paz_ese.data_open.ToString("HH:mm");
                cart_paz_ese.data_upd = cart_paz_ese.data_open;
                cart_paz_ese.time_last = cart_paz_ese.data_open;
                cart_paz_ese.userid = idMedico;
				
				// Motivo
				if (sigla == "_IS")
				{
                    cart_paz_ese.motese = "TIPO RICETTA: ass. italiani, resid. estero, temp. in italia, a carico SSN";
				}
				else if (sigla == "_NE")
				{
                    cart_paz_ese.motese = "TIPO RICETTA: ass. stranieri SASN da istituzioni estere europee";
				}
				else if (sigla == "_ST")
				{
                    cart_paz_ese.motese = "TIPO RICETTA: stranieri in temp. soggiorno (STP)";
				}
				else if (sigla == "_UE")
				{
                    cart_paz_ese.motese = "TIPO RICETTA: assicurati europei in temp. soggiorno";
				}
				else if (sigla == "_S2")
				{
                    cart_paz_ese.motese = "TIPO RICETTA: stranieri in temp. soggiorno (STP) a carico SSN";
				}

				// Sigla
				cart_paz_ese.sigla_si = "X";

				return cart_paz_ese;
			}
			catch (Exception e)
			{
				logger.Error(this, e);
				return null;
			}
		}

		/// <summary>
		/// Null input gives false, and so does an empty list. Success needs SaveOnDb to report as
		/// many rows as the input list has entries, so 4 inputs need a result of 4.
		/// </summary>
		public bool Store(List<Esenzione> esenzioni, bool forceInsert)
		{
			try
			{
				if (esenzioni == null)
					return false;

				bool bReturn = false;
                List<cart_paz_ese> cart_paz_esi = new List<cart_paz_ese>();

                List<object> lc = new List<object>();
				foreach (Esenzione objEsenzione in esenzioni)
                {
					if (objEsenzione != null)
					{
                        cart_paz_ese cart_paz_Temp = null;
						// Converte l'Esenzione in cart_paz_ese
						cart_paz_Temp = Mappa(objEsenzione);

						// Effettua le diminuzioni di lunghezza per alcuni campi String
						cart_paz_ese cart_paz_Temp2 = LenghtChecker.GetInsertableObject<cart_paz_ese>(cart_paz_Temp, false);
                        cart_paz_esi.Add(cart_paz_Temp2);
						
					}
                }

                if (cart_paz_esi.Count > 0)
                {
                    lc.Add(cart_paz_esi);
                    if (SaveOnDb(lc, forceInsert) == esenzioni.Count)
                    {
                        bReturn = true;
                    }
                }

                return bReturn;
            }
			catch (Exception e)
			{
				logger.Error(this, e);
				throw e;
			}
		}


        /// <summary>
        /// Saves only the cart_paz_ese list found in the dictionary, for example one filled by
        /// GetDbModel, and returns true when SaveOnDb reports at least one row. Any exception,
        /// including one from a null dictionary, is logged and gives false.
        /// </summary>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            bool bReturn = false;
            List<Object> lc = null;
            try
            {
                lc = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_paz_ese)))
                {
                    lc.Add(dizDbModel[typeof(cart_paz_ese)]);
                }

                if ((lc.Count > 0) && (SaveOnDb(lc, forceInsert) > 0))
                {
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
            return bReturn;
        }

        /// <summary>
        /// Adds the mapped exemption unless Mappa returned null. If the patient has convention
        /// details with a non-empty type text, it also adds a convention row coded as an underscore
        /// plus that text, using the patient's id and the id of the patient's doctor.
        /// </summary>
        public void GetDbModel(Esenzione objEsenzione, PazienteMW paz, Dictionary<Type, IList> dizDbModel)
        {
            cart_paz_ese cart_paz_ese = Mappa(objEsenzione);
            if (cart_paz_ese != null)
            {
                cart_paz_ese = LenghtChecker.GetInsertableObject<cart_paz_ese>(cart_paz_ese, true);
                AddToDictionary<cart_paz_ese>(dizDbModel, cart_paz_ese);
            }
            if (paz != null)
			{
                if (paz.DettaglioConvenzione != null)
                {
                    string sTipoAssist = Utils.TipoAssistitoToString(paz.DettaglioConvenzione);
                    if (!String.IsNullOrEmpty(sTipoAssist))
                    {
                        cart_paz_ese = LenghtChecker.GetInsertableObject<cart_paz_ese>(GetEsenzioneConvenzione(paz.IdMw.IdStr, paz.Medico.IdMw.IdStr, "_" + sTipoAssist), true);
                        AddToDictionary<cart_paz_ese>(dizDbModel, cart_paz_ese);
                    }
                }
            }
        }
        /// <summary>
        /// Returns -1 for a null list, otherwise the sum of the DeleteData counts. A mapping error
        /// is logged and stops further mapping, but rows already mapped are still deleted, each
        /// inside its own try.
        /// </summary>
        public int Delete(List<Esenzione> esenzioni, IIdMw userId, bool inserisciInDelStory)
        {
            if (esenzioni == null)
                return -1;

            int retVal = 0;
            List<cart_paz_ese> cpeTemp = new List<cart_paz_ese>();

            try
            {
                foreach (Esenzione objEsenzione in esenzioni)
                {
                    if (objEsenzione != null)
                    {
                        cart_paz_ese cpeData;
                        cpeData = Mappa(objEsenzione);

                        // Update data
                        if (cpeData != null)
                        {
                            cpeTemp.Add(cpeData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            foreach (cart_paz_ese cpe in cpeTemp)
            {
                try
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(cpe.codice))
                    {
                        criteria.Add(Restrictions.Eq("codice", DbType.String, cpe.codice));
                    }
                    if (!string.IsNullOrEmpty(cpe.rowid))
                    {
                        criteria.Add(Restrictions.Eq("rowid", DbType.String, cpe.rowid));
                    }
                    // Only codice and rowid can be added, so a count above one means both are set;
                    // a row missing either is skipped instead of being deleted by a one-column
                    // filter.
                    if (criteria.Count > 1)
                    {
                        ICriterion criterion = Restrictions.And(criteria.ToArray());
                        delstory delStoryElem = null;
                        // The delstory record names the table, row, patient and user, with one
                        // timestamp for data_upd and time_last. Without the flag, DeleteData gets
                        // null.
                        if (inserisciInDelStory)
                        {
                            delStoryElem = new delstory();
                            delStoryElem.codice = cpe.codice;
                            delStoryElem.data_upd = DateTime.Now;
                            delStoryElem.ds_id = GetDelStoryUniqueId();
                            delStoryElem.riga_id = cpe.rowid;
                            delStoryElem.tabella = "cart_paz_ese";
                            delStoryElem.time_last = delStoryElem.data_upd;
                            delStoryElem.userid = userId.IdStr;
                        }
                        retVal += Storage.DeleteData<cart_paz_ese>(criterion, delStoryElem);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return retVal;
        }
    }
}
