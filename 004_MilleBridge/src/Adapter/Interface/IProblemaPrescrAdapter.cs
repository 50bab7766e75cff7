/*
 * Generic contract over T for problemi. Reads work by id, by one patient, or by lists of IIdMw
 * patients with many filters. GetProblemiPazienteDaICD9 groups results per patient. Writes use
 * Store and Delete, or GetDbModel and AddProblemiMillewin filling a Dictionary<Type, IList> that
 * Insert consumes.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IProblemaPrescrAdapter<T>
    {
        T GetProblemaByID(string idProblema, string codice);
        T GetStoriaClinicaById(string idProblema, string codicePaziente);
        /// <summary>
        /// Every overload leads with includiContenitoriGenerici and then several adjacent bool
        /// flags, so named arguments keep them in their slots.
        /// </summary>
        List<T> GetProblemiByPatient(bool includiContenitoriGenerici, string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze,
            bool soloAperti, bool escludiAllergie, bool escludiTrapiantiProtesiImpianti);
        List<T> GetProblemiByPatient(bool includiContenitoriGenerici, List<IIdMw> listaPazienti, DateTime? dataAggiornamento, bool soloEvidenze, bool soloAperti, bool escludiAllergie, bool escludiTrapiantiProtesiImpianti, List<string> codiciIcd9, DateTime? dataFineEstrazione);
        /// <summary>
        /// Adds a nullable dataInizioEstrazione after dataFineEstrazione, giving a start bound to
        /// the list-of-patients overload above.
        /// </summary>
        List<T> GetProblemiByPatient(bool includiContenitoriGenerici, List<IIdMw> listaPazienti, DateTime? dataAggiornamento, bool soloEvidenze, bool soloAperti, bool escludiAllergie, bool escludiTrapiantiProtesiImpianti, List<string> codiciIcd9, DateTime? dataFineEstrazione, DateTime? dataInizioEstrazione);
        List<T> GetProblemi(DateTime? dataAggiornamento);

        /// <summary>
        /// Results come grouped per patient in a Dictionary keyed by IIdMw, filtered by a list of
        /// ICD9 codes and an end date.
        /// </summary>
        Dictionary<IIdMw, List<T>> GetProblemiPazienteDaICD9(List<IIdMw> utenti, List<string> codiciIcd9, DateTime? dataFine, bool soloAperti);

        bool Store(List<T> problemi, bool forceInsert);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        void GetDbModel(T objProblema, Dictionary<Type, IList> dizDbModel);
        /// <summary>
        /// Works on a caller-owned dizDbModel from a patient code and a doctor id, with no T item
        /// involved.
        /// </summary>
        void AddProblemiMillewin(Dictionary<Type, IList> dizDbModel, string codicePaziente, string idMedico);
        int Delete(List<T> problemi, IIdMw userId, bool inserisciInDelStory);
    }
}
