/*
 * Declares a generic contract, over an item type T, for reading and writing Allegati records tied
 * to a patient code. Reads return T or List<T> and filter by a linked record id, by update date,
 * by TipoAllegato or by indirizzo. Writes go through Store, Delete and UpdateAllegato, or through
 * a Dictionary<Type, IList> that GetDbModel fills in place and Insert then consumes.
 * UpdateAllegato and one GetAllegatoByID overload use the concrete Allegato type instead of T.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IAllegatiAdapter<T>
    {
        /// <summary>
        /// Selects one item by idAllegato together with numero and tipo. The two-string overload
        /// further down returns Allegato instead of T and takes only a rowid.
        /// </summary>
        T GetAllegatoByID(string codicePaziente, string idAllegato, int numero, TipoAllegato tipo);
        List<T> GetAllegatiByIDAccertamento(string codicePaziente, string idAccertamento);
        List<T> GetAllegatiByIdCertificato(string codicePaziente, string idCertificato);
        List<T> GetAllegatiByIdDescrizione(string codicePaziente, string idDescriz);
        List<T> GetAllegatiByIdProblema(string codicePaziente, string idDescriz);
        List<T> GetAllegatiByIdConcessione(string codicePaziente, string idConcessione);
        List<T> GetAllegatiByIdElementoClinico(string codicePaziente, string idAccertamento, string riferimento);
        List<T> GetAllegatiAlPaziente(string codicePaziente, bool cercaAncheFigli);

        List<T> CheckRowid(string codicePaziente, string idAllegato);

        /// <summary>
        /// Adds the cercaAncheFigli flag to the two-argument CheckRowid above.
        /// </summary>
        List<T> CheckRowid(string codicePaziente, string idAllegato, bool cercaAncheFigli);

        List<T> GetAllegatiByPatient(string codicePaziente, DateTime? dataAggiornamento, List<TipoAllegato> tipiAllegato);
        /// <summary>
        /// Because limit defaults to 0, a call with exactly three arguments binds to the overload
        /// above. C# overload resolution prefers the candidate that needs no default filled in, so
        /// this one is reached only when limit is passed.
        /// </summary>
        List<T> GetAllegatiByPatient(string codicePaziente, DateTime? dataAggiornamento, List<TipoAllegato> tipiAllegato, int limit = 0);
        List<T> GetAllegatiByIndirizzo(string codicePaziente, string idMedico, DateTime? dataAggiornamento, List<TipoAllegato> tipiAllegato, string indirizzo);

        List<T> GetAllegati(string codicePaziente, string idMedico, DateTime? dataAggiornamento, List<TipoAllegato> tipiAllegato);
        List<T> GetAllegati(DateTime? dataAggiornamento);

        List<T> GetAllegatiNonSuCloud(IIdMw idMedico, IIdMw codicePaziente);

        List<T> GetAllegatiNonSuCloud(IIdMw idMedico, IIdMw codicePaziente, DateTime? dataDa,
            DateTime? dataA);

        bool Store(List<T> allegati, bool forceInsert);
        /// <summary>
        /// Consumes a dictionary keyed by Type, each entry an IList of rows, such as one filled by
        /// GetDbModel.
        /// </summary>
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        /// <summary>
        /// Returns an int rather than Store's bool. The acting user is the concrete IdMwUser, while
        /// the other adapters' Delete methods take IIdMw.
        /// </summary>
        int Delete(List<T> allegati, IdMwUser userId, bool inserisciInDelStory);
        /// <summary>
        /// pagina is nullable and aggiungiADelStory defaults to false, so callers may omit the last
        /// argument.
        /// </summary>
        int UpdateAllegato(Allegato a, string rowid, string riferimento, int? pagina, string nota, IIdMw userId, bool aggiungiADelStory = false);
        /// <summary>
        /// Returns nothing and adds to the caller-owned dizDbModel, so one dictionary can gather
        /// the models of several items before a single Insert.
        /// </summary>
        void GetDbModel(T objAccertamento, Dictionary<Type, IList> dizDbModel);
        List<T> GetFascicoli(string codicePaziente);
        List<T> GetFascicoliAggiornati(string codicePaziente, DateTime? dataAgg);

        T GetAllegatoMultiplo(string codicePaziente, string idAllegato, string riferimento);
        Allegato GetAllegatoByID(string codicePaziente, string rowid);
    }
}
