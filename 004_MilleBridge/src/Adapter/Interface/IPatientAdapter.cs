/*
 * Generic contract over T for patients. It finds them by codice fiscale, by id, by name and
 * surname, or by user id with date and Convenzione filters. The combined GetPatient takes every
 * filter at once. StorePatient writes one patient and returns an int, and two DeletePatient
 * overloads remove one by id.
 */
using Beans;
using System;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPatientAdapter<T>
    {
        List<T> GetPatientFromCFLst(List<string> cfLst);
        List<T> GetPatientFromCFLst(string userId, List<string> cfLst);
        T GetPatientFromCF(string cf);
        T GetPatientFromCF(string userId, string cf);
        /// <summary>
        /// msgPatientNotFound is an out parameter, so every implementation must assign it before
        /// returning and callers always receive a value.
        /// </summary>
        T GetPatientFromCF(string userId, string cf, bool includePatientsFromAssocianti, out string msgPatientNotFound);

        List<T> GetPatientFromIdLst(List<string> idLst);
        T GetPatientFromId(string id);

        List<T> SearchPatient(string name, string surname);
        List<T> SearchPatient(string name, string surname, int maxresult);
        List<T> SearchPatient(string name, string surname, int maxresult, bool escludiRevocati, bool escludiDeceduti, string titolare);

        List<T> GetPatientFromIdUser(string userId);
        List<T> GetPatientFromIdUser(string userId, DateTime? attiviAllaData);
        List<T> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione);
        List<T> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione, DateTime? inseritiDopo);

        /// <summary>
        /// Takes a list of user ids instead of one.
        /// </summary>
        List<T> GetPatientFromIdUser(List<string> userId, DateTime? attiviAllaData);

        /// <summary>
        /// maxresult defaults to -1 and the trailing lists and filters default to null, so callers
        /// can stop after nonDecedutiAllaData.
        /// </summary>
        List<T> GetPatient(List<string> cfLst, List<string> userId, List<string> idLst,
            string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData,
            int maxresult = -1, List<string> extCodeLst = null, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null);

        int StorePatient(T paz, bool checkTitolare, bool forceInsert);
        bool DeletePatient(string id, bool codiceFamiglia);
        /// <summary>
        /// Adds insertInDelStory and idMedico to the two-argument overload above.
        /// </summary>
        bool DeletePatient(string IdPaziente, bool cancellaFamiglia, bool insertInDelStory, string idMedico);
    }
}
