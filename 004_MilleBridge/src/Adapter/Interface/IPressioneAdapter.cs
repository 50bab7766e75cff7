/*
 * Generic contract over T for pressioni. Reads work by id, by patient, by update date, or by
 * patient lists with value-presence flags. GetPressInPeriodo groups results per patient. Writes go
 * through Store, Delete, or GetDbModel followed by Insert.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPressioneAdapter<T>
    {
        T GetPressioneByID(string idPressione, string codicePaziente);
        List<T> GetPressioneByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloConRisultato);
        /// <summary>
        /// Flags come in the order minima, massima, frequenza.
        /// </summary>
        List<T> GetPressioni(List<IIdMw> codiciPaziente, DateTime? dataAggiornamento, DateTime? dataInizioEstrazione, DateTime? dataFineEstrazione, bool minimaValorizzata, bool massimaValorizzata, bool frequenzaValorizzata);
        List<T> GetPressioni(DateTime? dataAggiornamento);
        bool Store(List<T> pressioni, bool forceInsert);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);

        /// <summary>
        /// Returns one list per patient keyed by IIdMw. Its flags come massima before minima, the
        /// reverse of GetPressioni, so positional arguments copied between the two would swap those
        /// filters.
        /// </summary>
        Dictionary<IIdMw, List<T>> GetPressInPeriodo(
            List<IIdMw> codiciPaziente,
            DateTime? dataInizioEstrazione,
            DateTime? dataFineEstrazione,
            bool massimaValorizzata,
            bool minimaValorizzata,
            bool frequenzaValorizzata,
            bool soloUltima);

        void GetDbModel(T objPressione, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> pressioni, IIdMw userId, bool inserisciInDelStory);
    }
}
