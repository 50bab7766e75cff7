/*
 * Declares a generic contract for reading, saving and deleting records of type T. Records are
 * looked up by record id, by patient code or by last-update date. Writes go either through Store
 * with whole objects, or through GetDbModel and then Insert with the gathered table rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Beans.Interface;
using MilleBridge.DBModel;

namespace MilleBridge.Adapter.Interface
{
    public interface IRiabilitazioneAdapter<T>
    {
        T GetRiabilitazioneByID(string idRiabilitazione, string PatientId);
        List<T> GetRiabilitazioneByIDS(List<String> listId, String PatientId);
        List<T> GetRiabilitazioniByPatient(String codicePaziente, DateTime? dataAggiornamento);
        List<T> GetRiabilitazioni(String codicePaziente, DateTime? dataAggiornamento, bool soloEsportabiliDaMilleweb, bool escludiCodiciInterniMillewin = false);
        List<T> GetRiabilitazioni(DateTime? dataAggiornamento);
        Boolean Store(List<T> richieste, Boolean forceInsert);
        void GetDbModel(T objRiabilitazione, Dictionary<Type, IList> dizDbModel);
        Boolean Insert(Dictionary<Type, IList> dizDbModel, Boolean forceInsert);
        Int32 Delete(List<T> riabilitazioni, IIdMw userId, Boolean inserisciInDelStory);
    }
}
