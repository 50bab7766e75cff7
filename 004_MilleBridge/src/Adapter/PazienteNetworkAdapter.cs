/*
 * Runs patient-network searches against the storage layer. Each public overload puts its search
 * terms into a dictionary keyed by column name and passes it to Storage.SearchNetworkPatient,
 * together with the onlyMine flag, the user id and a result cap. The shorter overloads pass -1 as
 * the cap. Any failure is logged and rethrown to the caller.
 */
using Beans;
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Concrete operations on PatientNetwork (on DB).
    /// </summary>
    public class PazienteNetworkAdapter : Abstract.AbstractAdapter, IPatientNetwork
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(PazienteNetworkAdapter));

        public PazienteNetworkAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Forwards to the capped overload with maxresult -1, which is the value used when the
        /// caller gives no cap.
        /// </summary>
        public List<PazienteNet> SearchNetPatient(string name, string surname, bool onlyMine, string userID)
        {
            return this.SearchNetPatient(name, surname, onlyMine, userID, -1);
        }

        public List<PazienteNet> SearchNetPatient(string name, string surname, bool onlyMine, string userID, int maxresult)
        {
            try
            {

                // Values go in exactly as given, nulls included, and the not-null column list is
                // passed as null.
                Dictionary<string, string> param = new Dictionary<string, string>();
                param.Add("nome", name);
                param.Add("cognome", surname);
                return this.Storage.SearchNetworkPatient(param, onlyMine, userID, maxresult, null);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<PazienteNet> SearchNetPatient(string codicefiscale, bool onlyMine, string userID)
        {
            return this.SearchNetPatient(codicefiscale, onlyMine, userID, -1);
        }

        public List<PazienteNet> SearchNetPatient(string codicefiscale, bool onlyMine, string userID, int maxresult)
        {
            try
            {

                Dictionary<string, string> param = new Dictionary<string, string>();
                param.Add("codice_fiscale", codicefiscale);

                // Marks codice_fiscale as a column that must not be null; the name search passes
                // null in this position instead.
                List<String> notnull = new List<string>();
                notnull.Add("codice_fiscale");
                return this.Storage.SearchNetworkPatient(param, onlyMine, userID, maxresult, notnull);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

    }
}
