/*
 * Generic contract over T for piani. It reads one by id and patient or lists them by patient or by
 * update date. Writes go through Store, Delete and GetDbModel into a Dictionary<Type, IList>.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPianiTerapeuticiAdapter<T>
    {
        T GetPianoByID(string idConcessione, string codicePaziente);
        List<T> GetPianiByPatient(string codicePaziente, DateTime? dataAggiornamento);
        List<T> GetPiani(DateTime? dataAggiornamento);
        bool Store(List<T> piani, bool forceInsert);
        void GetDbModel(T objPiano, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> piani, IIdMw userId, bool inserisciInDelStory);
    }

}
