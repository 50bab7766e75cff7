/*
 * Maps user records in both directions between the database model users and the UtenzaMillewin
 * bean. GetUtenzeMillewin queries by userid through the inherited Storage, requires a single row
 * and converts it with the private ProcessUser. The public ProcessUser overload copies a bean back
 * onto a new or existing users record. The ut_ini column holds ExtraInfo as JSON, and JSON errors
 * in either direction are logged as warnings rather than thrown.
 */
using System;
using Utility;
using Beans;
using MilleBridge.Adapter.Abstract;
using Elvetia.SqlFilter.Criterion;
using System.Data;
using MilleBridge.DBModel;
using Newtonsoft.Json;

namespace MilleBridge.Adapter
{
    public class UtenzaMwAdapter : AbstractAdapter{

        public UtenzaMwAdapter(DBConnectionParams BackEnd) : base(BackEnd) { }
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(UtenzaMwAdapter));

        public UtenzaMillewin GetUtenzeMillewin(string idMwUser)
        {
            try
            {
                UtenzaMillewin retVal = null;
                // Equality filter on the userid column, typed as string, passed to the storage
                // load with no second argument.
                var critIdMwUser = Restrictions.Eq("userid", DbType.String, idMwUser);
                var lstUt = Storage.LoadData<MilleBridge.DBModel.users>(critIdMwUser, null);
                // Any count other than one, zero included, reaches the exception below.
                if (lstUt.Count == 1)
                {
                    retVal = ProcessUser(lstUt[0], Storage);
                }
                else
                {
                    throw new Exception("Troppi risultati per un id univoco");
                }

                return retVal;
            }
            catch (Exception ex)
            {
                // Errors are logged with this adapter as context and then rethrown, so callers
                // still see the failure.
                logger.Error(this, ex);
                throw ex;
            }
        }


        private UtenzaMillewin ProcessUser(MilleBridge.DBModel.users u, MilleDbStorage storage)
        {
            try
            {
                UtenzaMillewin retValue = null;
                // A null record yields a null result instead of an exception.
                if (u != null)
                { 
                    retValue = new UtenzaMillewin();
                    retValue.Abilitazione = u.abilitazione;
                    retValue.AttivazioneMillewin = u.mw_attivazione;
                    retValue.AttivazioneRRSNet = u.rrs_attivazione;
                    retValue.CodiceFiscale = u.ut_cf;
                    retValue.CodiceMedicinaDiGruppo = u.accesso_pubblico;
                    // UserMw stays unset when userid is null, empty or only whitespace.
                    if (!String.IsNullOrWhiteSpace(u.userid))
                        retValue.UserMw = new IdMwUser(u.userid);
                    retValue.DataUltimoAccesso = u.datalog;
                    retValue.DataCambioPassword = u.datapass;
                    retValue.DurataPassword = u.durata_pwd;
                    // A malformed ut_ini only logs a warning, and the user is still returned
                    // without ExtraInfo.
                    try
                    {
                        if (!String.IsNullOrEmpty(u.ut_ini))
                            retValue.ExtraInfo = JsonConvert.DeserializeObject<ConfigManager.UserExtraInfo>(u.ut_ini);
                    }
                    catch (Exception ex) {
                        logger.Warn(ex);
                    }
                }
                return retValue;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public MilleBridge.DBModel.users ProcessUser(UtenzaMillewin usr, MilleBridge.DBModel.users u)
        {
            // With no existing record a new one is filled; otherwise the given record is updated
            // in place and returned.
            if (u == null)
                u = new MilleBridge.DBModel.users();
            u.abilitazione = usr.Abilitazione;
            u.mw_attivazione = usr.AttivazioneMillewin;
            u.rrs_attivazione = usr.AttivazioneRRSNet;
            u.ut_cf = usr.CodiceFiscale;
            u.accesso_pubblico = usr.CodiceMedicinaDiGruppo;
            // Null dates leave the record's current values untouched; for example, a bean with
            // only DataUltimoAccesso set changes datalog but keeps datapass.
            if (usr.DataUltimoAccesso.HasValue)
                u.datalog = usr.DataUltimoAccesso.Value;
            if (usr.DataCambioPassword.HasValue)
                u.datapass = usr.DataCambioPassword.Value;
            // A missing password duration is written as 90 rather than left as it was.
            if (usr.DurataPassword.HasValue)
                u.durata_pwd = usr.DurataPassword.Value;
            else
                u.durata_pwd = 90;

            try
            {
                // A null ExtraInfo keeps the existing ut_ini text.
                if (usr.ExtraInfo != null)
                    u.ut_ini = JsonConvert.SerializeObject(usr.ExtraInfo);
            }
            catch (Exception ex) { logger.Warn(ex); }
            return u;
        }

    }

}
