/*
 * Generic contract over T for registri. Reads work by id, by codiceRegistro, by patient or by
 * update date. Writes go through Store, Delete and GetDbModel. Two bulk queries group results by
 * string key for a doctor and a list of patients.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IRegistriAdapter<T>
    {
        T GetRegistroByID(string idConcessione, string codicePaziente);
        List<T> GetRegistroByCodiceRegistro(string codiceRegistro, string codicePaziente, string codiceMedico);
        List<T> GetRegistriByPatient(string codicePaziente, DateTime? dataAggiornamento);
        List<T> GetRegistri(DateTime? dataAggiornamento);
        bool Store(List<T> piani, bool forceInsert);
        void GetDbModel(T objRegistro, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> registri, IIdMw userId, bool inserisciInDelStory);
        /// <summary>
        /// Returns patient ids grouped under string keys, drawn from the codiceRegistro list,
        /// filtered by titolare, patients and nullable dates.
        /// </summary>
        Dictionary<string, List<IIdMw>> GetIdPazientiByCodiceRegistro(List<string> codiceRegistro, string idMedicoTitolare, List<IIdMw> idPazienti, DateTime? dataApertura, DateTime? dataAggiornamento);
        /// <summary>
        /// Same filters as the method above, but returns the concrete Registro objects instead of
        /// patient ids.
        /// </summary>
        Dictionary<string, List<Registro>> GetRegistriPaziente(List<string> codiceRegistro, string idMedicoTitolare, List<IIdMw> idPazienti, DateTime? dataApertura, DateTime? dataAggiornamento);
    }
}
