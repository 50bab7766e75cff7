/*
 * Non-generic contract that searches PazienteNet by name and surname or by codice fiscale, for a
 * userID, with an onlyMine flag and an optional maxresult.
 */
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPatientNetwork
    {
        List<Beans.PazienteNet> SearchNetPatient(string name, string surname, bool onlyMine, string userID);
        List<Beans.PazienteNet> SearchNetPatient(string name, string surname, bool onlyMine, string userID, int maxresult);
        List<Beans.PazienteNet> SearchNetPatient(string codicefiscale, bool onlyMine, string userID);
        /// <summary>
        /// maxresult defaults to -1, so a three-argument call binds to the overload above, which
        /// needs no default filled in.
        /// </summary>
        List<Beans.PazienteNet> SearchNetPatient(string codicefiscale, bool onlyMine, string userID, int maxresult = -1);
    }
}
