/*
 * Non-generic contract for four measurement kinds, each with its own concrete type: Altezza, Peso,
 * BMI and Glicemia. Each region offers lookup by id and patient, lists by patient and by update
 * date, and its own Store, Delete and GetDbModel. Those three write methods are overloaded purely
 * by element type, so the static type of the argument picks the kind. Glicemia adds a Store tied
 * to an idAccertamento and a patient query by code and execution date.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IMisureAdapter
    {
        #region Altezza
        Altezza GetAltezzaByID(string id, string codicePaziente);
        List<Altezza> GetAltezzeByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloNumerici);
        /// <summary>
        /// dataMisurazione is a non-nullable DateTime, so a date must always be given, unlike the
        /// nullable update dates elsewhere.
        /// </summary>
        List<Altezza> GetAltezzeInDataForPatient(string codicePaziente, DateTime dataMisurazione, bool soloNumerici);
        List<Altezza> GetAltezze(DateTime? dataAggiornamento);
        /// <summary>
        /// Store, Delete and GetDbModel exist for Altezza, Peso, BMI and Glicemia. A bare null
        /// argument would be ambiguous and fail to compile, so callers pass a typed list.
        /// </summary>
        bool Store(List<Altezza> altezze, bool forceInsert);
        int Delete(List<Altezza> altezze, IIdMw userId, bool inserisciInDelStory);
        void GetDbModel(Altezza objAltezza, Dictionary<Type, IList> dizDbModel);
        #endregion

        #region Peso
        Peso GetMisurePesoById(string id, string codicePaziente);
        List<Peso> GetMisurePesoByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloNumerici);
        List<Peso> GetPesiInDataForPatient(string codicePaziente, DateTime dataMisurazione, bool soloNumerici);
        List<Peso> GetMisurePeso(DateTime? dataAggiornamento);
        bool Store(List<Peso> pesi, bool forceInsert);
        void GetDbModel(Peso objPeso, Dictionary<Type, IList> dizDbModel);
        int Delete(List<Peso> pesi, IIdMw userId, bool inserisciInDelStory);
        #endregion

        #region BMI
        BMI GetBmiById(string id, string codicePaziente);
        /// <summary>
        /// Filters by codiceMedico and a nullable extraction range. The other GetBmi overload
        /// filters by update date alone.
        /// </summary>
        List<BMI> GetBmi(string codiceMedico, DateTime? dataInizioEstrazione, DateTime? dataFineEstrazione, bool soloNumerici);
        List<BMI> GetBmiByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloNumerici);
        List<BMI> GetBmi(DateTime? dataAggiornamento);
        bool Store(List<BMI> bmis, bool forceInsert);
        void GetDbModel(BMI objBMI, Dictionary<Type, IList> dizDbModel);
        int Delete(List<BMI> misureBmi, IIdMw userId, bool inserisciInDelStory);
        #endregion

        #region Glicemia
        Glicemia GetGlicemiaById(string id, string codicePaziente);
        List<Glicemia> GetGlicemieByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloConRisultato);
        /// <summary>
        /// Adds a code and a nullable dataEsecuzione to the three-argument overload.
        /// </summary>
        List<Glicemia> GetGlicemieByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloConRisultato, string code, DateTime? dataEsecuzione);
        List<Glicemia> GetGlicemie(DateTime? dataAggiornamento);
        bool Store(List<Glicemia> glicemie, bool forceInsert);
        /// <summary>
        /// Same as the two-argument Glicemia Store but also receives an idAccertamento.
        /// </summary>
        bool Store(List<Glicemia> glicemie, bool forceInsert, string idAccertamento);
        void GetDbModel(Glicemia objGlicemia, Dictionary<Type, IList> dizDbModel);
        int Delete(List<Glicemia> misureBmi, IIdMw userId, bool inserisciInDelStory);
        #endregion
    }
}
