/*
 * Converts between cart_certif rows and Certificato beans, and reads, stores and deletes medical
 * certificates per patient. The read methods build Elvetia criteria, load rows through the
 * inherited Storage and map each row with Mappa(cart_certif). The write paths use the reverse
 * Mappa(Certificato), pass rows through LenghtChecker and save them with SaveOnDb or
 * AddToDictionary. Delete matches each certificate on patient code plus rowid and can record a
 * delstory entry for each deletion.
 */
using log4net;
using System;
using System.Collections.Generic;
using Beans.Interface;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter.Abstract;
using System.Data;

namespace MilleBridge.Adapter
{
    public class CertificatoAdapter : AbstractAdapter, ICertificatoAdapter<Beans.Certificato>
    {
        public CertificatoAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Both arguments must be non-empty. Otherwise null is returned without a query. The query
        /// combines rowid and codice, and a certificate is returned only when exactly one row
        /// matches. Zero or several matches give null. Exceptions are logged and rethrown.
        /// </summary>
        public Beans.Certificato GetCertificatoByID(string idCertificato, string codicePaziente)
        {
            try
            {
                Beans.Certificato certificato = null;
                if (!string.IsNullOrEmpty(idCertificato) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<Elvetia.SqlFilter.Criterion.ICriterion> lstCrit = new List<Elvetia.SqlFilter.Criterion.ICriterion>();

                    if (!string.IsNullOrEmpty(idCertificato))
                        lstCrit.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, idCertificato));
                    if (!string.IsNullOrEmpty(codicePaziente))
                        lstCrit.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", DbType.String, codicePaziente));


                    Elvetia.SqlFilter.Criterion.ICriterion criterio = null;
                    if (lstCrit.Count >= 1)
                    {
                        if (lstCrit.Count > 1)
                            criterio = Elvetia.SqlFilter.Criterion.Restrictions.And(lstCrit.ToArray());
                        else
                            criterio = lstCrit[0];
                    }

                    List<MilleBridge.DBModel.cart_certif> lstCart_Certif = Storage.LoadData<MilleBridge.DBModel.cart_certif>(criterio);

                    if (lstCart_Certif.Count == 1)
                        certificato = Mappa(lstCart_Certif[0]);
                }
                return certificato;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Both filters are optional. With a null patient code and no date, criterio stays null and
        /// is passed to LoadData unchanged. The date filter is strict, so a row with data_upd equal
        /// to dataAggiornamento is not returned.
        /// </summary>
        public List<Beans.Certificato> GetCertificatiByPatient(string codicePaziente, DateTime? dataAggiornamento)
        {
            try
            {
                List<Beans.Certificato> listaCertificati = new List<Beans.Certificato>();

                List<Elvetia.SqlFilter.Criterion.ICriterion> lstCrit = new List<Elvetia.SqlFilter.Criterion.ICriterion>();

                if (!string.IsNullOrEmpty(codicePaziente))
                    lstCrit.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", DbType.String, codicePaziente));

                if (dataAggiornamento.HasValue)
                    lstCrit.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("data_upd", System.Data.DbType.DateTime, dataAggiornamento.Value));

                Elvetia.SqlFilter.Criterion.ICriterion criterio = null;
                if (lstCrit.Count >= 1)
                {
                    if (lstCrit.Count > 1)
                        criterio = Elvetia.SqlFilter.Criterion.Restrictions.And(lstCrit.ToArray());
                    else
                        criterio = lstCrit[0];
                }

                List<MilleBridge.DBModel.cart_certif> lstCart_Certif = Storage.LoadData<MilleBridge.DBModel.cart_certif>(criterio);

                if (lstCart_Certif.Count > 0)
                {
                    foreach (MilleBridge.DBModel.cart_certif item in lstCart_Certif)
                    {
                        Beans.Certificato certificato = Mappa(item);
                        if (certificato != null)
                            listaCertificati.Add(certificato);
                    }
                }
                return listaCertificati;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<Beans.Certificato> GetCertificati(DateTime? dataAggiornamento)
        {
            // Same query with no patient filter, so only the update date restricts the rows.
            return GetCertificatiByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Identifier constructors that throw fall back to IdMwGeneric, so an unusual patient or
        /// user code still produces an identifier. Exceptions elsewhere are logged and rethrown.
        /// </summary>
        private Beans.Certificato Mappa(MilleBridge.DBModel.cart_certif ca)
        {
            try
            {
                Beans.Certificato certificato = new Beans.Certificato();

                try
                {
                    certificato.IdPazienteMw = new Beans.IdMwPatient(ca.codice);
                }
                catch
                {
                    certificato.IdPazienteMw = new Beans.IdMwGeneric(ca.codice);
                }

                certificato.DataRegistrazione = ca.data_open;
                certificato.DataAggiornamento = ca.data_upd;

                certificato.Id = ca.rowid;

                #region Calcola DataRegistrazione
                int hh;
                int mm;
                // The stored time "HH:mm" is split at the first colon and added to data_open. For
                // example "09:30" adds 9 hours and 30 minutes. "10:30:15" leaves "30:15" as
                // minutes, which fails to parse, so no time is added. A value without a colon or
                // with non-numeric parts is ignored.
                if (!string.IsNullOrEmpty(ca.ora))
                {
                    if (certificato.DataRegistrazione != null && ca.ora.Contains(":"))
                    {
                        string hhStr = ca.ora.Substring(0, ca.ora.IndexOf(":"));
                        string mmStr = ca.ora.Substring(ca.ora.IndexOf(":") + 1);
                        if (int.TryParse(hhStr, out hh) && int.TryParse(mmStr, out mm))
                        {
                            certificato.DataRegistrazione = certificato.DataRegistrazione.Value.AddHours(hh);
                            certificato.DataRegistrazione = certificato.DataRegistrazione.Value.AddMinutes(mm);
                        }
                    }
                }
                #endregion

                try
                {
                    certificato.IdMedicoRichiedente = new Beans.IdMwUser(ca.userid);
                }
                catch
                {
                    certificato.IdMedicoRichiedente = new Beans.IdMwGeneric(ca.userid);
                }

                certificato.IdProblema = ca.pb_code;
                certificato.Nome = ca.ce_des;
                int giorniPrognosi = 0;
                // A non-numeric ce_progn leaves GiorniDiPrognosi unset instead of setting it to 0.
                if (int.TryParse(ca.ce_progn, out giorniPrognosi))
                    certificato.GiorniDiPrognosi = giorniPrognosi;

                certificato.Testo = ca.ce_memo;

                // Only "1" and "0" set a value. Any other non-empty text leaves Stampato as the
                // new Certificato holds it.
                if (String.IsNullOrEmpty(ca.stampato))
                {
                    certificato.Stampato = null;
                }
                else if (ca.stampato == "1")
                {
                    certificato.Stampato = true;
                }
                else if (ca.stampato == "0")
                {
                    certificato.Stampato = false;
                }

                certificato.CodiceCertificato = ca.ce_code;
                certificato.DataInizioMalattia = ca.ce_inimal;
                // Only 0 and 1 are mapped. Other numbers leave Ripetibile untouched.
                if (ca.ce_ripe == null)
                {
                    certificato.Ripetibile = null;
                }
                else if (ca.ce_ripe == 0)
                {
                    certificato.Ripetibile = false;
                }
                else if (ca.ce_ripe == 1)
                {
                    certificato.Ripetibile = true;
                }

                return certificato;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reverse mapping used by Store, GetDbModel and Delete. On an exception it logs and
        /// returns null instead of rethrowing.
        /// </summary>
        private MilleBridge.DBModel.cart_certif Mappa(Beans.Certificato certificato)
        {
            try
            {
                MilleBridge.DBModel.cart_certif toRet = new MilleBridge.DBModel.cart_certif();

                toRet.ce_code = certificato.CodiceCertificato;
                toRet.ce_des = certificato.Nome;
                toRet.ce_inimal = certificato.DataInizioMalattia;
                toRet.ce_memo = certificato.Testo;
                if (certificato.GiorniDiPrognosi != null)
                    toRet.ce_progn = certificato.GiorniDiPrognosi.Value.ToString();

                if (certificato.Ripetibile != null)
                {
                    toRet.ce_ripe = (certificato.Ripetibile.Value == true) ? 1 : 0;
                }

                if (certificato.IdPazienteMw != null)
                {
                    toRet.codice = certificato.IdPazienteMw.IdStr;
                }

                // data_open and ora are taken from the first date present, in this order:
                // registration, onset of illness, last update, otherwise the current time. ora is
                // that same value formatted as 24-hour "HH:mm".
                if (certificato.DataRegistrazione.HasValue)
                {
                    toRet.data_open = certificato.DataRegistrazione.Value;
                    toRet.ora = certificato.DataRegistrazione.Value.ToString("HH:mm");
                }
                else if (certificato.DataInizioMalattia.HasValue)
                {
                    toRet.data_open = certificato.DataInizioMalattia.Value;
                    toRet.ora = certificato.DataInizioMalattia.Value.ToString("HH:mm");
                }
                else if (certificato.DataAggiornamento.HasValue)
                {
                    toRet.data_open = certificato.DataAggiornamento.Value;
                    toRet.ora = certificato.DataAggiornamento.Value.ToString("HH:mm");
                }
                else
                {
                    toRet.data_open = DateTime.Now;
                    toRet.ora = toRet.data_open.ToString("HH:mm");
                }

                // Without an update date, data_upd and time_last both get the same current time.
                if (certificato.DataAggiornamento.HasValue)
                {
                    toRet.data_upd = certificato.DataAggiornamento.Value;
                    toRet.time_last = certificato.DataAggiornamento.Value;
                }
                else
                {
                    toRet.data_upd = DateTime.Now;
                    toRet.time_last = toRet.data_upd;
                }

                toRet.pb_code = certificato.IdProblema;
                toRet.rowid = certificato.Id;
                if (certificato.Stampato != null)
                    toRet.stampato = certificato.Stampato.Value ? "1" : "0";

                if (certificato.IdMedicoRichiedente != null)
                {
                    toRet.userid = certificato.IdMedicoRichiedente.IdStr;
                }

                return toRet;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                return null;
            }
        }

        #region ICertificato Members

        /// <summary>
        /// Returns false for a null list. Null entries are skipped. All mapped rows go to SaveOnDb
        /// wrapped as one list inside the list of loadable collections. The result is true only if
        /// SaveOnDb's count equals certificati.Count, which also counts the skipped null entries.
        /// An empty list gives false. Exceptions are logged and rethrown.
        /// </summary>
        public bool Store(List<Beans.Certificato> certificati, bool forceInsert)
        {
            try
            {
                if (certificati == null) 
                    return false;

                bool toRet = false;
                List<MilleBridge.DBModel.cart_certif> lstCart_Certif = new List<MilleBridge.DBModel.cart_certif>();
                List<object> lstAllCaricabili = new List<object>();
                foreach (Beans.Certificato certificato in certificati)
                {
                    if (certificato != null)
                    {
                        MilleBridge.DBModel.cart_certif cart_cert = Mappa(certificato);

                        MilleBridge.DBModel.cart_certif nextElement = LenghtChecker.GetInsertableObject(cart_cert, false) as
                                                                                                            MilleBridge.DBModel.cart_certif;

                        lstCart_Certif.Add(nextElement);
                    }
                }

                if (lstCart_Certif.Count > 0)
                {
                    lstAllCaricabili.Add(lstCart_Certif);
                    if (SaveOnDb(lstAllCaricabili, forceInsert) == certificati.Count)
                        toRet = true;
                }
                return toRet;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Adds the mapped row, after the length check, to the caller's dictionary instead of
        /// writing it. Nothing is added when mapping returns null.
        /// </summary>
        public void GetDbModel(Beans.Certificato objCertificato, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            MilleBridge.DBModel.cart_certif certificato = Mappa(objCertificato);
            if (certificato != null)
            {
                certificato = LenghtChecker.GetInsertableObject(certificato, true) as MilleBridge.DBModel.cart_certif;
                AddToDictionary<MilleBridge.DBModel.cart_certif>(dizDbModel, certificato);
            }
        }

        /// <summary>
        /// Returns -1 for a null list, otherwise the sum of rows removed. An exception while
        /// collecting the rows stops collection but keeps the rows gathered so far. An exception on
        /// one deletion is logged and the loop moves on to the next row.
        /// </summary>
        public int Delete(List<Beans.Certificato> certificati, IIdMw userId, bool inserisciInDelStory)
        {
            if (certificati == null) return -1;
            int elimRighe = 0;
            List<MilleBridge.DBModel.cart_certif> allCertifToUpdate = new List<MilleBridge.DBModel.cart_certif>();
            try
            {
                #region Get List of Certificati
                foreach (Beans.Certificato item in certificati)
                {
                    if (item != null)
                    {
                        MilleBridge.DBModel.cart_certif nextAllergy = Mappa(item);
                        if (nextAllergy != null)
                        {
                            allCertifToUpdate.Add(nextAllergy);
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            foreach (MilleBridge.DBModel.cart_certif itemToUpdate in allCertifToUpdate)
            {
                try
                {
                    List<Elvetia.SqlFilter.Criterion.ICriterion> idList = new List<Elvetia.SqlFilter.Criterion.ICriterion>();
                    if (!string.IsNullOrEmpty(itemToUpdate.codice)) { idList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, itemToUpdate.codice)); }
                    if (!string.IsNullOrEmpty(itemToUpdate.rowid)) { idList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, itemToUpdate.rowid)); }
                    // A row is deleted only when both codice and rowid are non-empty. If either is
                    // missing, the row is skipped without notice.
                    if (idList.Count > 1)
                    {
                        Elvetia.SqlFilter.Criterion.ICriterion query = Elvetia.SqlFilter.Criterion.Restrictions.And(idList.ToArray());
                        MilleBridge.DBModel.delstory delObj = null;
                        // When a delstory entry is requested, it takes a new id from
                        // GetDelStoryUniqueId and the current time for both data_upd and
                        // time_last, and it reads userId.IdStr.
                        if (inserisciInDelStory)
                        {
                            delObj = new MilleBridge.DBModel.delstory();
                            delObj.codice = itemToUpdate.codice;
                            delObj.data_upd = DateTime.Now;
                            delObj.ds_id = GetDelStoryUniqueId();
                            delObj.riga_id = itemToUpdate.rowid;
                            delObj.tabella = "cart_certif";
                            delObj.time_last = delObj.data_upd;
                            delObj.userid = userId.IdStr;
                        }
                        elimRighe += Storage.DeleteData<MilleBridge.DBModel.cart_certif>(query, delObj);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return elimRighe;
        }

        #endregion

        private static readonly ILog logger = LogManager.GetLogger(typeof(CertificatoAdapter));
    }
}
