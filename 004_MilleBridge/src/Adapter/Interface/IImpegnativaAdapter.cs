/*
 * Generic contract over T for impegnative. Reads work by id, by patient, by update date, or
 * through long filtered GetImpegnative overloads. Writes go through Store, Delete and GetDbModel.
 * GetPdfImpegnativePaziente returns raw bytes per item for one patient.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IImpegnativaAdapter<T>
    {
        T GetImpegnativaByID(string idImpegnativa, string codicePaziente);

        List<T> GetImpegnativeByPatient(string codicePaziente, DateTime? dataAggiornamento);
        /// <summary>
        /// Several adjacent bool parameters sit side by side here, so named arguments keep flags
        /// from landing in the wrong slot.
        /// </summary>
        List<T> GetImpegnative(string codicePaziente, DateTime? dataApertura, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, string medicoTitolare, string medicoPrescrittore, bool soloDematerializzate, bool soloRosse, bool soloFuoriLea, bool soloConcessiConProgettoDisabilitato, List<TipoImpegnativa> tipoPrescritto);
        /// <summary>
        /// Adds titolareAdesso after medicoTitolare. It takes soloConcessiSSN and
        /// soloConProgettoDisabilitato where the shorter overload had a single
        /// soloConcessiConProgettoDisabilitato. It appends rowidOggettoImpegnativa,
        /// escludiPrescrittore and soloAnnullate.
        /// </summary>
        List<T> GetImpegnative(string codicePaziente, DateTime? dataApertura, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, string medicoTitolare, bool titolareAdesso, string medicoPrescrittore, bool soloDematerializzate, bool soloRosse, bool soloFuoriLea, bool soloConcessiSSN, bool soloConProgettoDisabilitato, List<TipoImpegnativa> tipoPrescritto, List<string> rowidOggettoImpegnativa, string escludiPrescrittore, bool soloAnnullate);
        /// <summary>
        /// Identical to the previous overload with soloSuggerite appended last.
        /// </summary>
        List<T> GetImpegnative(string codicePaziente, DateTime? dataApertura, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, string medicoTitolare, bool titolareAdesso, string medicoPrescrittore, bool soloDematerializzate, bool soloRosse, bool soloFuoriLea, bool soloConcessiSSN, bool soloConProgettoDisabilitato, List<TipoImpegnativa> tipoPrescritto, List<string> rowidOggettoImpegnativa, string escludiPrescrittore, bool soloAnnullate, bool soloSuggerite);
        List<T> GetImpegnative(DateTime? dataAggiornamento);
        bool Store(List<T> impegnative, bool forceInsert);
        void GetDbModel(T objImpegnativa, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> impegnative, IIdMw userId, bool inserisciInDelStory);

        /// <summary>
        /// Takes one TipoImpegnativa instead of a list, and has no update-date filter.
        /// </summary>
        List<T> GetImpegnativeTipo(string codicePaziente, DateTime? dataApertura, DateTime? dataFineEstrazione, string medicoTitolare, TipoImpegnativa tipoPrescritto, List<string> rowidOggettoImpegnativa);
        /// <summary>
        /// Results are byte arrays keyed by string, so callers look them up by key rather than by
        /// position in idImpegnative.
        /// </summary>
        Dictionary<string, byte[]> GetPdfImpegnativePaziente(string codicePaziente, List<string> idImpegnative);
    }
}
