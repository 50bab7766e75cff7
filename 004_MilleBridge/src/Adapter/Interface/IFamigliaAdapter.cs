/*
 * Generic contract over T for famiglie. It reads one by idFamiglia or all by update date, and sets
 * the head through UpdateCapoFamiglia. GetFamiliari returns plain string codes for a patient.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IFamigliaAdapter<T>
    {
        T GetFamigliaByID(string idFamiglia);
        List<T> GetFamiglie(DateTime? dataAggiornamento);
        bool UpdateCapoFamiglia(string idFamiglia, string idCapoFamiglia);
        /// <summary>
        /// Takes both doctor and patient ids as IIdMw, and aggiornaCapo controls whether the head
        /// is also written into dizDbModel.
        /// </summary>
        void GetDbModel(T famigliaPaziente, IIdMw idMedico, IIdMw idPaziente, Dictionary<Type, IList> dizDbModel, bool aggiornaCapo);
        List<string> GetFamiliari(string codicePaziente);
    }
}
