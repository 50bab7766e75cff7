/*
 * Generic contract over T: it fetches a patient's records by nullable update date with two bool
 * filters, stores them with a forceInsert flag, and deletes them for an IIdMw user, returning an
 * int.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IAllergiaAdapter<T>
    {
        List<T> GetAllergieByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze, bool includiProblemi);
        bool Store(List<T> problemi, bool forceInsert);
        int Delete(List<T> allergie, IIdMw userId, bool inserisciInDelStory);
    }
}
