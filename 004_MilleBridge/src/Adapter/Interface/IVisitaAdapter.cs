/*
 * Declares a generic contract for records of type T that are read by id or by patient with update
 * and effettuazione date bounds. They are saved through Store or through GetDbModel plus Insert,
 * and deleted for a given user id with an inserisciInDelStory flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Beans.Interface;
using MilleBridge.DBModel;

namespace MilleBridge.Adapter.Interface
{
    public interface IVisitaAdapter<T>
    {
        T GetVisitaByID(string idVisita, string codicePaziente);
        List<T> GetVisiteByPatient(string idUser, String codicePaziente, DateTime? dataAggiornamento, DateTime? dataEffettuazioneDa, DateTime? dataEffettuazioneA);
        Boolean Store(List<T> visite, Boolean forceInsert);
        void GetDbModel(T objVisita, Dictionary<Type, IList> dizDbModel);
        Int32 Delete(List<T> visite, IIdMw userId, Boolean inserisciInDelStory);
        Boolean Insert(Dictionary<Type, IList> dizDbModel, Boolean forceInsert);
    }
}
