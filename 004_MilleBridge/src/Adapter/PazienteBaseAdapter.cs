/*
 * Looks up, saves and deletes patients' base records. Each lookup turns its arguments into
 * positional arguments for the inherited getFilter, then maps the returned pazienti_nos02 rows
 * into PazienteBase objects through ProcessPatientList with the shared Storage. Single-value
 * lookups wrap their value in a one-item list and reuse the list overloads, returning a patient
 * only when exactly one row matches. Saving, and the lookup that reports a not-found message, go
 * to a new PazienteAdapter built on the same BackEnd; deletion goes to the inherited
 * deletePatient. Methods wrapped in try/catch log the exception with log4net and rethrow it.
 */
using Beans;
using Elvetia;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using Utility;

namespace MilleBridge.Adapter
{
    public class PazienteBaseAdapter : AbstractPatientAdapter, IPatientAdapter<Beans.Interface.IPazienteBase>
        
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter));

        public PazienteBaseAdapter(DBConnectionParams BackEnd)
            : base(BackEnd)
        { }

        /// <summary>
        /// cfLst goes through CleanList and then fills getFilter's first slot, with every other
        /// filter slot null.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromCFLst(List<string> cfLst)
        {
            try
            {
                CleanList(cfLst);

                List<pazienti_nos02> patients = getFilter(cfLst, null, null, null, null, null, null);
                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
            }
            catch (Exception exc)
            {
                // The error is logged through a GetLogger call made here and then rethrown to the
                // caller.
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        /// <summary>
        /// The same lookup, restricted to one user whose ID travels in getFilter's second slot as a
        /// one-item list. CleanList runs on cfLst before userId is checked, so the list is
        /// processed even when the call then fails.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromCFLst(string userId, List<string> cfLst)
        {
            try
            {
                CleanList(cfLst);

                if (string.IsNullOrEmpty(userId)) throw new Exception("Bad Parameter: userid");

                List<string> userIdList = null;
                // The check above throws on a null or empty userId, so this branch always runs and
                // userIdList is never null when it reaches getFilter.
                if (!string.IsNullOrEmpty(userId))
                {
                    userIdList = new List<string>();
                    userIdList.Add(userId);
                }

                List<pazienti_nos02> patients = getFilter( cfLst, userIdList, null, null, null, null, null);

                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        /// <summary>
        /// Zero matches and several matches for the same cf both give null rather than an
        /// exception; only a single row yields a patient.
        /// </summary>
        public Beans.Interface.IPazienteBase GetPatientFromCF(string cf)
        {
            try
            {
                if (string.IsNullOrEmpty(cf)) throw new Exception("Bad Parameter: cf");
                List<Beans.Interface.IPazienteBase>  cardpatient = this.GetPatientFromCFLst(new List<string>() { cf });
                if (cardpatient.Count == 1)
                    return cardpatient[0];
                else
                    return null;
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }
        public Beans.Interface.IPazienteBase GetPatientFromCF(string userid, string cf)
        {
            try
            {
                if (string.IsNullOrEmpty(userid)) throw new Exception("Bad Parameter: userid");
                // Both arguments are validated here, before the list is built, so an empty value
                // fails with a message naming that parameter.
                if (string.IsNullOrEmpty(cf)) throw new Exception("Bad Parameter: cf");

                List<string> cfLst = new List<string>();
                cfLst.Add(cf);
                List<Beans.Interface.IPazienteBase>  cardpatient = this.GetPatientFromCFLst(userid, cfLst);
                if (cardpatient.Count == 1)
                    return cardpatient[0];
                else
                    return null;
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }
        /// <summary>
        /// idLst fills getFilter's third slot, the one GetPatient names idLst, after CleanList.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdLst(List<string> idLst)
        {
            try
            {
                CleanList(idLst);
                 
                List<pazienti_nos02> patients = getFilter(null, null, idLst, null, null, null, null);
                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
                
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }
        /// <summary>
        /// Follows the same rule as GetPatientFromCF: exactly one match returns the patient, while
        /// none or several return null.
        /// </summary>
        public Beans.Interface.IPazienteBase GetPatientFromId(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) throw new Exception("Bad Parameter: id");
                List<Beans.Interface.IPazienteBase>  cardpatient = this.GetPatientFromIdLst(new List<string>() { id });
                if (cardpatient.Count == 1)
                    return cardpatient[0];
                else
                    return null;
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        /// <summary>
        /// A null date leaves both date slots of getFilter null.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdUser(string userId)
        {
            return this.GetPatientFromIdUser(userId, null);
        }

        /// <summary>
        /// The same date fills both the nonRevocatiAllaData and nonDecedutiAllaData slots of
        /// getFilter, so one value drives both date filters.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdUser(string userId, DateTime? attiviAllaData)
        {
            try
            {
                if (string.IsNullOrEmpty(userId)) throw new Exception("Bad parameter: userid");

                List<string> userIdList = null;
                if (!string.IsNullOrEmpty(userId))
                {
                    userIdList = new List<string>();
                    userIdList.Add(userId);
                }

                List<pazienti_nos02> patients = getFilter( null, userIdList, null, null, null, attiviAllaData, attiviAllaData);

                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
                
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }
        /// <summary>
        /// This overload has no try/catch, so its exceptions reach the caller unlogged. A null or
        /// empty list is rejected before any query.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdUser(List<string> userId, DateTime? attiviAllaData)
        {
            if (userId == null) throw new Exception("Bad parameter: userid");
            if (userId.Count == 0) throw new Exception("Bad parameter: userid");

             
            List<pazienti_nos02> patients = getFilter( null, userId, null, null, null, attiviAllaData, attiviAllaData);

            return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
        }

        /// <summary>
        /// No inseritiDopo limit: null is passed for it.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione)
        {
            return this.GetPatientFromIdUser(userId, attiviAllaData, tipoConvenzione, null);
        }
        /// <summary>
        /// tipoConvenzione and inseritiDopo reach getFilter as the named arguments soloConvenzione
        /// and inseritiDopo. They follow the same date pair as the two-argument overload.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione, DateTime? inseritiDopo)
        {
            try
            {
                if (string.IsNullOrEmpty(userId)) throw new Exception("Bad parameter: userid");

                List<string> userIdList = null;
                if (!string.IsNullOrEmpty(userId))
                {
                    userIdList = new List<string>();
                    userIdList.Add(userId);
                }

                List<pazienti_nos02> patients = getFilter( null, userIdList, null, null, null, attiviAllaData, attiviAllaData, soloConvenzione: tipoConvenzione, inseritiDopo: inseritiDopo);

                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);

            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        public List<Beans.Interface.IPazienteBase> SearchPatient(string name, string surname)
        {
            // The value -1 is also GetPatient's default for maxresult and is passed through
            // unchanged.
            return this.SearchPatient(name, surname, -1);
        }
        public List<Beans.Interface.IPazienteBase> SearchPatient(string name, string surname, int maxresult)
        {
            try
            {
                // At least one of name and surname must be non-empty; the other may be null or
                // empty.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(surname)) throw new Exception("Bad Parameter: empty name and surname");
                
                 
                List<pazienti_nos02> patients = getFilter( null, null, null, name, surname, null, null, maxresult);

                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
                 
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        public List<Beans.Interface.IPazienteBase> SearchPatient(string name, string surname, int maxresult, bool escludiRevocati, bool escludiDeceduti, string titolare) {
            try
            {
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(surname)) throw new Exception("Bad Parameter: empty name and surname");
                 
                // Each exclusion flag becomes a DateTime.Now cut-off for its getFilter slot, or
                // null when the flag is off. The two dates are read separately, so they can differ
                // by a few ticks.
                DateTime? nonRevocatiAllaData = null;
                if (escludiRevocati)
                    nonRevocatiAllaData = DateTime.Now;

                DateTime? nonDecedutiAllaData = null;
                if (escludiDeceduti)
                    nonDecedutiAllaData = DateTime.Now;

                // A non-empty titolare goes in the second slot, the one the user-ID lookups use,
                // as a one-item list. An empty titolare leaves that slot null.
                List<string> titolareList = null;
                if (!string.IsNullOrEmpty(titolare)) {
                    titolareList = new List<string>();
                    titolareList.Add(titolare);
                }


                List<pazienti_nos02> patients = getFilter( null, titolareList, null, name, surname, nonRevocatiAllaData, nonDecedutiAllaData, maxresult);

                return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }

        /// <summary>
        /// Exposes every getFilter argument in the same order, with no validation and no try/catch.
        /// Every filter may be null, and whatever getFilter returns for that is mapped as it is.
        /// </summary>
        public List<Beans.Interface.IPazienteBase> GetPatient(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<String> extCodeLst = null, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null)
        {
            List<pazienti_nos02> patients = getFilter(cfLst, userId, idLst, name, surname, nonRevocatiAllaData, nonDecedutiAllaData, maxresult, extCodeLst, tipoConvenzione, inseritiDopo);

            return ProcessPatientList<Beans.Beans.PazienteBase>(patients, Storage);
        }

        public Beans.Interface.IPazienteBase GetPatientFromCF(string userid, string cf, bool includePatientsFromAssocianti, out string msgPatientNotFound)
        {
            // A fresh PazienteAdapter on this adapter's BackEnd handles the lookup with
            // includePatientsFromAssocianti and fills msgPatientNotFound.
            return new PazienteAdapter(BackEnd).GetPatientFromCF(userid, cf, includePatientsFromAssocianti, out msgPatientNotFound);
        }

        /// <summary>
        /// Saves only the personal data, through PazienteAdapter: the patient must be an IPaziente.
        /// </summary>
        public int StorePatient(Beans.Interface.IPazienteBase paz, bool checkTitolare, bool forceInsert)
        {
            // The as cast yields null when paz is not an IPaziente, and that null is what
            // PazienteAdapter receives.
            return new PazienteAdapter(BackEnd).StorePatient(paz as IPaziente, checkTitolare, forceInsert, true);
        }

        /// <summary>
        /// The second argument is forwarded as cancellaFamiglia. insertInDelStory is false and
        /// idMedico is null.
        /// </summary>
        public bool DeletePatient(string IdPaziente, bool idFamiglia)
        {
            return this.DeletePatient(IdPaziente, idFamiglia, false, null);
        } 

        public bool DeletePatient(string IdPaziente, bool cancellaFamiglia, bool insertInDelStory, String idMedico)
        {
            try
            {
               // The inherited deletePatient does the work; this wrapper only adds logging of
               // failures.
               return deletePatient(IdPaziente, cancellaFamiglia, insertInDelStory, idMedico);
            }
            catch (Exception exc)
            {
                log4net.LogManager.GetLogger(typeof(PazienteBaseAdapter)).Error(this, exc);
                throw exc;
            }
        }
    }
}
