/*
 * Moves patient advice records between the cart_consig table and Consiglio objects. Reads build an
 * optional And of criteria, load rows through Storage and convert each with
 * MappaConsiglio(cart_consig), which also fetches the advice text from mille_testi through
 * GetTesto. Writes go the other way: MappaConsiglio(Consiglio) builds a row and LenghtChecker
 * adjusts it; Store then hands the batch to SaveOnDb, while GetDbModel adds it to a caller's
 * dictionary. Delete matches rows on both patient code and rowid, and can record each removal in
 * delstory.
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
	/// <summary>
	/// All database access goes through the Storage and SaveOnDb members inherited from
	/// AbstractAdapter; the constructor only passes the connection parameters on to it.
	/// </summary>
	public class ConsigliPrescrAdapter : AbstractAdapter, IConsigliPrescrAdapter<Consiglio>
	{
		private static ILog logger = LogManager.GetLogger
		(typeof(ConsigliPrescrAdapter));

		public ConsigliPrescrAdapter(DBConnectionParams BackEnd)
			: base(BackEnd)
		{ }

        /// <summary>
        /// Both arguments must be non-empty, and rows are matched on rowid and codice together.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public Consiglio GetConsiglioByID(string idConsiglio, string codicePaziente)
        {
            Consiglio retVal = null;
            try
            {
                if (!String.IsNullOrEmpty(idConsiglio) && !String.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(idConsiglio))
                    {
                        criteria.Add(Restrictions.Eq("rowid", DbType.String, idConsiglio));
                    }
                    if (!String.IsNullOrEmpty(codicePaziente))
                    {
                        criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    ICriterion criterion = null;
                    if (criteria.Count > 0)
                    {
                        if (criteria.Count > 1)
                        {
                            criterion = Restrictions.And(criteria.ToArray());
                        }
                        else
                        {
                            criterion = criteria[0];
                        }
                    }

                    List<cart_consig> cc = Storage.LoadData<cart_consig>(criterion);
                    // Exactly one match is required, so no row and two rows sharing the same rowid
                    // and patient code both give null.
                    if (cc.Count == 1)
                    {
                        retVal = MappaConsiglio(cc[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// Filters on patient code when given and on data_upd strictly later than dataAggiornamento
        /// when given; with both, the two are joined by And, and with neither a null criterion is
        /// passed. Rows that map to null are dropped.
        /// </summary>
        public List<Consiglio> GetConsigliByPatient(string codicePaziente, DateTime? dataAggiornamento)
        {
            try
            {
                List<Consiglio> consigli = new List<Consiglio>();

				List<ICriterion> criteria = new List<ICriterion>();
				if (!String.IsNullOrEmpty(codicePaziente))
					criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
				if (dataAggiornamento != null)
					criteria.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));

				ICriterion criterion = null;
				if (criteria.Count > 0)
				{
					if (criteria.Count > 1)
					{
						criterion = Restrictions.And(criteria.ToArray());
					}
					else
					{
						criterion = criteria[0];
					}
				}

				List<cart_consig> cc = Storage.LoadData<cart_consig>(criterion);
                if (cc.Count > 0)
                {
                    foreach (cart_consig item in cc)
                    {
                        Consiglio consiglio = MappaConsiglio(item);
                        if (consiglio != null)
                            consigli.Add(consiglio);
                    }
                }
				return consigli;
			}
			catch (Exception e)
			{
				logger.Error(this, e);
				throw e;
			}
		}

		/// <summary>
		/// No patient filter is applied, so only the update date can narrow the result.
		/// </summary>
		public List<Consiglio> GetConsigli(DateTime? dataAggiornamento)
		{
			return GetConsigliByPatient(null, dataAggiornamento);
		}

		/// <summary>
		/// Returns false for a null or empty list. Null entries are skipped, but success compares
		/// SaveOnDb's result with the full input count: a list of 3 advices needs SaveOnDb to
		/// report 3.
		/// </summary>
		public bool Store(List<Consiglio> consigli, bool forceInsert)
		{
			try
			{
				if (consigli == null)
					return false;

                bool bReturn = false;
                List<cart_consig> alItemsToRetrieve = new List<cart_consig>();
                List<object> lo = new List<object>();

                
                foreach (Consiglio objConsiglio in consigli)
                {
                    if (objConsiglio != null)
                    {
                        cart_consig consiglioTemp = null;
                        // Converte il consiglio in cart_consig
                        consiglioTemp = MappaConsiglio(objConsiglio);                                                    
                        // Effettua le diminuzioni di lunghezza per alcuni campi String

                        cart_consig consiglioTemp2 = LenghtChecker.GetInsertableObject<cart_consig>(consiglioTemp, false);
                        alItemsToRetrieve.Add(consiglioTemp2);
                    }
                }

                if (alItemsToRetrieve.Count > 0)
                {
                    // SaveOnDb receives a list of lists; here the cart_consig batch is its only
                    // element.
                    lo.Add(alItemsToRetrieve);
                    if (SaveOnDb(lo, forceInsert) == consigli.Count)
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
		/// The inner catch logs a failure and returns the object filled up to that point, so an
		/// exception from GetTesto leaves Testo unset instead of aborting the whole read.
		/// </summary>
		private Consiglio MappaConsiglio(cart_consig cc)
		{
			try
			{
				Consiglio consiglio = null;
				try
				{
					consiglio = new Consiglio();
                    // If IdMwPatient rejects the code, the same code is wrapped as IdMwGeneric.
                    try { consiglio.IdPazienteMw = new IdMwPatient(cc.codice); }
                    catch { consiglio.IdPazienteMw = new IdMwGeneric(cc.codice); }
                    consiglio.DataInizio = cc.data_open;
					consiglio.DataAggiornamento = cc.data_upd;
					consiglio.Id = cc.rowid;

					//Inizializza la Data con l'Ora
					string ora = cc.ora;

                    // The time of day is kept apart in ora as hours:minutes and added to
                    // data_open; for example, ora "08:30" adds 8 hours and 30 minutes. If either
                    // part fails to parse, DataInizio keeps the plain data_open value.
                    if (!String.IsNullOrEmpty(ora))
                    {
                        if(consiglio.DataInizio != null)
						{
                            int indexOf = ora.IndexOf(":");
                            string strOre = ora.Substring(0, indexOf);
                            string strMinuti = ora.Substring(indexOf + 1);
                            int ore, minuti;
                            if (int.TryParse(strOre, out ore) && int.TryParse(strMinuti, out minuti))
                            {
                                consiglio.DataInizio = consiglio.DataInizio.Value.AddHours(ore);
                                consiglio.DataInizio = consiglio.DataInizio.Value.AddMinutes(minuti);
                            }
                        }
                    }

                    // A user id that cannot be built leaves IdMedico null; the reverse mapping
                    // then leaves userid unset.
                    try { consiglio.IdMedico = new IdMwUser(cc.userid); } catch { /*Non siamo riusciti a recuperare IdMedico*/ }
					consiglio.IdProblema = cc.pb_code;
					consiglio.Descrizione = cc.cg_des;
                    // Only the exact string "1" sets Stampato to true; any other value leaves the
                    // Consiglio default.
                    if (cc.stampato == "1") { consiglio.Stampato = true; }
                    consiglio.Riferimento = cc.cg_code;

                    string testo = GetTesto(cc.cg_code);                    
                    consiglio.Testo = testo;
                }
				catch (Exception e)
				{
					logger.Error(this, e);
                }

                return consiglio;
			}
			catch (Exception e)
			{
				logger.Error(this, e);
				throw e;
			}
		}

		/// <summary>
		/// Without DataInizio, data_open becomes the current time, and without DataAggiornamento,
		/// data_upd copies data_open, so both dates are always set.
		/// </summary>
		private cart_consig MappaConsiglio(Consiglio consiglio)
		{
			cart_consig cart_consig = new cart_consig();
            if (consiglio.IdPazienteMw != null)
                cart_consig.codice = consiglio.IdPazienteMw.IdStr;
            if(consiglio.DataInizio != null)
				cart_consig.data_open = consiglio.DataInizio.Value;//24/03/2017 ora li caricava
			else
				cart_consig.data_open = System.DateTime.Now;//24/03/2017 ora li caricava
			if (consiglio.DataAggiornamento != null)
				cart_consig.data_upd = consiglio.DataAggiornamento.Value;
			else
				cart_consig.data_upd = cart_consig.data_open;
			cart_consig.rowid = consiglio.Id;

			//Inizializza la ORA con la DataInizio
			cart_consig.ora = cart_consig.data_open.ToString("HH:mm");
            // When IdMedico is null, userid stays unset.
            if (consiglio.IdMedico != null)
                cart_consig.userid = consiglio.IdMedico.IdStr;
            cart_consig.pb_code = consiglio.IdProblema;
            cart_consig.cg_des = consiglio.Descrizione;
            // Only true is written, as "1"; false or null leave stampato unset.
            if (consiglio.Stampato != null && consiglio.Stampato == true) { cart_consig.stampato = "1"; }
            cart_consig.cg_code = consiglio.Riferimento;

            return cart_consig;
		}

        /// <summary>
        /// Returns the rtf of the first mille_testi row whose rowid equals the reference and whose
        /// tipo is "G". An empty reference or no match gives null, and exceptions are rethrown.
        /// </summary>
        private string GetTesto(string riferimento)
        {
            try
            {
                if (!String.IsNullOrEmpty(riferimento))
                {
                    ICriterion criterion = Restrictions.And(new List<ICriterion>() {
                                Restrictions.Eq("rowid", DbType.String, riferimento),
                                Restrictions.Eq("tipo", DbType.String, "G")
                        }.ToArray());
                    List<mille_testi> testi = Storage.LoadData<mille_testi>(criterion);
                    if (testi.Count > 0)
                    {
                        return testi[0].rtf;
                    }
                }
            }
            catch(Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
            return null;
        }
        /// <summary>
        /// Unlike Store, this passes true as LenghtChecker's second argument, and it collects the
        /// row in the caller's type-keyed dictionary instead of saving it.
        /// </summary>
        public void GetDbModel(Consiglio objConsiglio, Dictionary<Type, IList> dizDbModel)
        {
            cart_consig cart_consig = MappaConsiglio(objConsiglio);
            if (cart_consig != null)
            {
                cart_consig = LenghtChecker.GetInsertableObject<cart_consig>(cart_consig, true);
                AddToDictionary<cart_consig>(dizDbModel, cart_consig);
            }
        }
        /// <summary>
        /// Returns -1 for a null list, otherwise the sum of the DeleteData counts. A mapping error
        /// is logged and stops further mapping, but rows mapped so far are still deleted; each
        /// delete has its own try, so one failure does not stop the rest.
        /// </summary>
        public int Delete(List<Consiglio> consigli, IIdMw userId, bool inserisciInDelStory)
        {
            if (consigli == null)
                return -1;

            int retVal = 0;
            List<cart_consig> consigliTemp = new List<cart_consig>();

            try
            {
                foreach (Consiglio objConsiglio in consigli)
                {
                    if (objConsiglio != null)
                    {
                        cart_consig cData;
                        cData = MappaConsiglio(objConsiglio);

                        // Update data
                        if (cData != null)
                        {
                            consigliTemp.Add(cData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            foreach (cart_consig consiglioTemp in consigliTemp)
            {
                try
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(consiglioTemp.codice))
                    {
                        criteria.Add(Restrictions.Eq("codice", DbType.String, consiglioTemp.codice));
                    }
                    if (!string.IsNullOrEmpty(consiglioTemp.rowid))
                    {
                        criteria.Add(Restrictions.Eq("rowid", DbType.String, consiglioTemp.rowid));
                    }
                    // Only codice and rowid can be added, so a count above one means both are
                    // present; a row missing either is skipped rather than deleted by a one-column
                    // filter.
                    if (criteria.Count > 1)
                    {
                        ICriterion criterion = Restrictions.And(criteria.ToArray());
                        delstory delStoryElem = null;
                        // The delstory record names the table, row, patient and user, and uses one
                        // timestamp for both data_upd and time_last. With the flag off, DeleteData
                        // gets null.
                        if (inserisciInDelStory)
                        {
                            delStoryElem = new delstory();
                            delStoryElem.codice = consiglioTemp.codice;
                            delStoryElem.data_upd = DateTime.Now;
                            delStoryElem.ds_id = GetDelStoryUniqueId();
                            delStoryElem.riga_id = consiglioTemp.rowid;
                            delStoryElem.tabella = "cart_consig";
                            delStoryElem.time_last = delStoryElem.data_upd;
                            delStoryElem.userid = userId.IdStr;
                        }
                        retVal += Storage.DeleteData<cart_consig>(criterion, delStoryElem);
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
