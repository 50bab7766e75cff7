/*
 * Declares a generic contract for records of type T that are fetched by id, by one or many
 * patients with date and code filters, or by update date, and then saved or deleted. GetDbModel
 * fills a caller-owned dictionary of row lists keyed by Type, which is the shape Insert takes.
 * Several objects can therefore be gathered before a single Insert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Beans.Interface;
using MilleBridge.DBModel;

namespace MilleBridge.Adapter.Interface
{
    public interface ITerapiaAdapter<T>
    {
        T GetTerapiaByID(string idTerapia, string PatientId);
        List<T> GetTerapiaByIDS(List<String> listId, String PatientId);
        List<T> GetTerapieByPatient(String codicePaziente, DateTime? dataApertura, DateTime? dataAggiornamento, Boolean soloContinuativi, Boolean recuperaInfoEsteseFarmaco);
        List<T> GetTerapieByPatient(List<IIdMw> codiciPaziente, DateTime? dataApertura, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, Boolean soloContinuativi, Boolean recuperaInfoEsteseFarmaco, List<String> codiciATC, List<String> likeListATC, List<String> codiciMinsan);
        List<T> GetTerapie(DateTime? dataAggiornamento);
        Boolean Store(List<T> terapie, Boolean forceInsert);

        Boolean Insert(Dictionary<Type, IList> dizDbModel, Boolean forceInsert);
        /// <summary>
        /// Results come back grouped under each patient's IIdMw key.
        /// </summary>
        Dictionary<IIdMw, List<T>> GetTerapiePazienteDaATC(List<IIdMw> pazienti, List<String> codiciATC, List<String> likeListATC, DateTime? dataInizioEstrazione, DateTime? dataFineEstrazione);
        void GetDbModel(T objTerapia, Dictionary<Type, IList> dizDbModel);
        Int32 Delete(List<T> terapie, IIdMw userId, Boolean inserisciInDelStory);
    }
}
