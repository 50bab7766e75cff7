/*
 * Reads and writes attachment rows of the cart_immagini table, converting each row to a
 * Beans.Allegato and back through the two MappaAllegato overloads. Every query gathers ICriterion
 * restrictions, joins them with Restrictions.And when there is more than one, and passes them to
 * Storage.LoadData with an optional ORDER BY or trailing SQL. A multi-page attachment is a set of
 * rows for the same codice, ordered by numero: page 0 carries the attachment's rowid, and the
 * later pages written here carry that rowid in note. GetAllegatoMultiplo joins pages back into one
 * text, while Store hands long or multi-page text to getDati and spezzaAllegato. Store, Delete and
 * UpdateAllegato write through SaveOnDb and Storage, and Delete and UpdateAllegato can also add a
 * delstory row.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Beans.Interface;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using Utility;
using Beans;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace MilleBridge.Adapter
{

    /// <summary>
    /// Adapter between Beans.Allegato and the cart_immagini model. It keeps no state besides the
    /// text limit and the shared logger, so each call builds its own criteria and results.
    /// </summary>
    public class AllegatiAdapter : AbstractAdapter, IAllegatiAdapter<Beans.Allegato>
    {
        /// <summary>
        /// Page text limit. Store splits dati longer than this into pieces of exactly this length
        /// through getDati. GetAllegatoMultiplo returns a first page longer than this on its own,
        /// without joining the other pages.
        /// </summary>
        private int maxSizeTesto = 8190;

        public AllegatiAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Returns the single row that matches rowid, codice, the converted tipo and numero, or
        /// null when either id is empty or the query finds zero rows or more than one. A Multiplo
        /// request for page 0 goes to GetAllegatoMultiplo instead, so it comes back with the text
        /// of all pages. Exceptions are logged and rethrown.
        /// </summary>
        public Beans.Allegato GetAllegatoByID(string codicePaziente, string idAllegato, int numero, Beans.TipoAllegato tipo) // sostituisce getLettera e GetLettera2
        {
            try
            {
                Beans.Allegato ritorno = null;

                if (!string.IsNullOrEmpty(idAllegato) && !string.IsNullOrEmpty(codicePaziente))
                {

                    if (tipo == Beans.TipoAllegato.Multiplo && numero == 0)
                    {
                        return GetAllegatoMultiplo(codicePaziente, idAllegato, null);
                    }

                    List<ICriterion> criterioni = new List<ICriterion>();
                    // Both ids are already known to be non-empty here, so the list always ends
                    // with four criteria and the And branch below is the one taken.
                    if (!string.IsNullOrEmpty(idAllegato))
                    {
                        criterioni.Add(Restrictions.Eq("rowid", DbType.String, idAllegato));
                    }
                    if (!string.IsNullOrEmpty(codicePaziente))
                    {
                        criterioni.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    criterioni.Add(Restrictions.Eq("tipo", DbType.String, Beans.Utils.ConvertTipoAllegato(tipo)));
                    criterioni.Add(Restrictions.Eq("numero", DbType.Int32, numero));


                    ICriterion criterio = null;
                    if (criterioni.Count != 0)
                    {
                        if (criterioni.Count > 1)
                        {
                            criterio = Restrictions.And(criterioni.ToArray());
                        }
                        else
                        {
                            criterio = criterioni[0];
                        }
                    }

                    List<cart_immagini> lista = Storage.LoadData<cart_immagini>(criterio, null);
                    // Duplicate matches are not resolved: two rows with the same keys give null,
                    // just as no rows do.
                    if (lista.Count == 1)
                    {
                        ritorno = MappaAllegato(lista[0]);
                    }
                }

                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// The five wrappers below differ only in the table name passed as riferimento.
        /// GetAllegatiByRowid compares it against lower(tabella) and matches the id against rowid
        /// or note, so child pages that point to the element are returned too.
        /// </summary>
        public List<Beans.Allegato> GetAllegatiByIdCertificato(string codicePaziente, string idAccertamento)
        {
            return GetAllegatiByIdElementoClinico(codicePaziente, idAccertamento, "cart_certif");
        }

        public List<Beans.Allegato> GetAllegatiByIDAccertamento(string codicePaziente, string idAccertamento)
        {
            return GetAllegatiByIdElementoClinico(codicePaziente, idAccertamento, "cart_accert");
        }

        public List<Beans.Allegato> GetAllegatiByIdDescrizione(string codicePaziente, string idAccertamento)
        {
            return GetAllegatiByIdElementoClinico(codicePaziente, idAccertamento, "cart_descriz");
        }

        public List<Beans.Allegato> GetAllegatiByIdProblema(string codicePaziente, string idAccertamento)
        {
            return GetAllegatiByIdElementoClinico(codicePaziente, idAccertamento, "cart_problemi");
        }

        public List<Beans.Allegato> GetAllegatiByIdConcessione(string codicePaziente, string idConcessione)
        {
            return GetAllegatiByIdElementoClinico(codicePaziente, idConcessione, "cart_concessioni_pip");
        }

        /// <summary>
        /// Lists Testo and Documento attachments of a patient whose tabella is cart_immagini,
        /// newest data_open first. When cercaAncheFigli is false, rows whose note points to another
        /// such attachment are dropped, so only top-level items remain. Errors are logged and
        /// swallowed, and the method returns whatever was collected by then.
        /// </summary>
        public List<Beans.Allegato> GetAllegatiAlPaziente(string codicePaziente, bool cercaAncheFigli) // sostituisce getlettereAlPazienteMW
        {
            List<Beans.Allegato> ritorno = new List<Beans.Allegato>();
            try
            {
                List<ICriterion> criterioni = new List<ICriterion>();

                criterioni.Add(Restrictions.Eq("lower(tabella)", DbType.String, "cart_immagini"));

                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    criterioni.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                }
                else
                {
                    // This is caught by the handler below, so a missing patient gives the caller
                    // an empty list, not an exception.
                    throw new Exception("paziente mancante");
                }

                List<Beans.TipoAllegato> lista_tipi = new List<TipoAllegato>();
                lista_tipi.Add(TipoAllegato.Testo);
                lista_tipi.Add(TipoAllegato.Documento);
                List<object> Tipi = new List<object>();
                if (lista_tipi != null && lista_tipi.Count > 0)
                {
                    foreach (Beans.TipoAllegato tipo in lista_tipi)
                    {
                        Tipi.Add(Beans.Utils.ConvertTipoAllegato(tipo));
                    }
                }
                // The column is lower-cased in SQL, but the values are used exactly as
                // ConvertTipoAllegato returns them.
                criterioni.Add(Restrictions.In("lower(tipo)", DbType.String, Tipi));

                if (!cercaAncheFigli)
                {
                    List<object> idAllegati = new List<object>();
                    // The recursive call passes true, so it recurses only one level. Example: row
                    // A has a null note and row B has note A. The inner call returns A and B, and
                    // the outer query then excludes B (its note is A) and keeps A.
                    List<Beans.Allegato> a = GetAllegatiAlPaziente(codicePaziente, true);
                    foreach (Beans.Allegato all in a)
                    {
                        idAllegati.Add(all.Id);
                    }
                    if (idAllegati.Count > 0)
                    {
                        // A NOT IN test on a NULL note is not true in SQL, so without the IsNull
                        // alternative every row with no parent would be dropped as well.
                        criterioni.Add(Restrictions.NotIn("note", DbType.String, idAllegati).Or(Restrictions.IsNull("note")));
                    }
                }

                ICriterion criterio = null;
                if (criterioni.Count != 0)
                {
                    if (criterioni.Count > 1)
                    {
                        criterio = Restrictions.And(criterioni.ToArray());
                    }
                    else
                    {
                        criterio = criterioni[0];
                    }
                }

                string orderByClause = " ORDER BY data_open desc ";

                List<cart_immagini> lista = Storage.LoadData<cart_immagini>(criterio, orderByClause);
                if (lista.Count > 0)
                {
                    foreach (cart_immagini img in lista)
                    {
                        Beans.Allegato ok = MappaAllegato(img);
                        if (ok != null)
                        {
                            ritorno.Add(ok);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return ritorno;
        }

        /// <summary>
        /// Matches the id against rowid and, unless told otherwise, against note too. There is no
        /// type or table filter, so the main row and all its child pages come back in numero order.
        /// </summary>
        public List<Beans.Allegato> CheckRowid(string codicePaziente, string idAllegato)
        {
            return GetAllegatiByRowid(codicePaziente, idAllegato, null, null, true);
        }
        
        public List<Beans.Allegato> CheckRowid(string codicePaziente, string idAllegato, bool cercaAncheFigli)
        {
            return GetAllegatiByRowid(codicePaziente, idAllegato, null, null, cercaAncheFigli);
        }
        /// <summary>
        /// Rows whose rowid or note equals the element id, restricted to the given table name.
        /// </summary>
        public List<Beans.Allegato> GetAllegatiByIdElementoClinico(string codicePaziente, string idAccertamento, string riferimento)
        {
            return GetAllegatiByRowid(codicePaziente, idAccertamento, riferimento, null, true);
        }

        /// <summary>
        /// Loads the Multiplo pages for the id in ascending numero order and returns the first page
        /// with its Testo replaced by the text of all pages. Example: pages 0, 1 and 2 with "ab",
        /// "cd" and "e" give page 0 with "abcde". No rows gives null, and a single row is returned
        /// unchanged. The first list element is changed in place.
        /// </summary>
        public Beans.Allegato GetAllegatoMultiplo(string codicePaziente, string idAllegato, string riferimento)
        {
            List<Allegato> pezziAtt = GetAllegatiByRowid(codicePaziente, idAllegato, riferimento, TipoAllegato.Multiplo, true);

            if (pezziAtt == null)
            {
                return null;
            }
            if (pezziAtt.Count == 0)
            {
                return null;
            }
            if (pezziAtt.Count == 1)
            {
                return pezziAtt[0];
            }
            // A first page that is already longer than the limit is taken as complete and returned
            // without appending the other pages.
            if(!(string.IsNullOrWhiteSpace(pezziAtt[0].Testo)) && (pezziAtt[0].Testo.Length > maxSizeTesto))
            {
                return pezziAtt[0];
            }

            String nuovoTesto = "";

            foreach (Allegato att in pezziAtt)
            {

                // Concatenating a null Testo adds nothing, so pages with no text do not break the
                // join.
                nuovoTesto += att.Testo;
            }

            pezziAtt[0].Testo = nuovoTesto;
            
            return pezziAtt[0];
        }

        /// <summary>
        /// Shared query behind the rowid lookups. It returns an empty list when either id is empty.
        /// The optional table and type filters are followed by codice and by rowid (or rowid or
        /// note when cercaAncheFigli is true). Sorting by numero ascending is what
        /// GetAllegatoMultiplo's joining and spezzaAllegato's page walk depend on. Exceptions are
        /// logged and rethrown.
        /// </summary>
        private List<Beans.Allegato> GetAllegatiByRowid(string codicePaziente, string idAccertamento, string riferimento, Nullable<TipoAllegato> tipo, bool cercaAncheFigli) // riferimento sarebbe il nome della tabella da cui l'allegato è stato generato
        {
            try
            {
                List<Beans.Allegato> ritorno = new List<Beans.Allegato>();

                if (!string.IsNullOrEmpty(idAccertamento) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criterioni = new List<ICriterion>();

                    if (!string.IsNullOrEmpty(riferimento))
                    {
                        // Both sides are lower-cased, so the table name matches regardless of
                        // case.
                        criterioni.Add(Restrictions.Eq("lower(tabella)", DbType.String, riferimento.ToLowerInvariant()));
                    }

                    if (tipo.HasValue && tipo != null)
                    {
                        criterioni.Add(Restrictions.Eq("tipo", DbType.String, Beans.Utils.ConvertTipoAllegato(tipo.Value)));
                    }

                    if (!string.IsNullOrEmpty(codicePaziente))
                    {
                        criterioni.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    if (!string.IsNullOrEmpty(idAccertamento))
                    {
                        if (cercaAncheFigli)
                        {
                            // The Or makes one query return both the row itself and every row
                            // whose note points to it.
                            criterioni.Add(Restrictions.Eq("rowid", DbType.String, idAccertamento).Or(Restrictions.Eq("note", DbType.String, idAccertamento)));
                        }
                        else
                        {
                            criterioni.Add(Restrictions.Eq("rowid", DbType.String, idAccertamento));
                        }
                        
                    }

                    ICriterion criterio = null;
                    if (criterioni.Count != 0)
                    {
                        if (criterioni.Count > 1)
                        {
                            criterio = Restrictions.And(criterioni.ToArray());
                        }
                        else
                        {
                            criterio = criterioni[0];
                        }
                    }

                    string orderByClause = " ORDER BY numero asc ";

                    List<cart_immagini> lista = Storage.LoadData<cart_immagini>(criterio, orderByClause);
                    if (lista.Count > 0)
                    {
                        foreach (cart_immagini img in lista)
                        {
                            Beans.Allegato ok = MappaAllegato(img);
                            if (ok != null)
                            {
                                ritorno.Add(ok);
                            }
                        }
                    }
                }

                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Patient-level wrappers pass a null idMedico, so the nos_002 join is never added. limit 0
        /// means no LIMIT clause.
        /// </summary>
        public List<Beans.Allegato> GetAllegatiByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato, int limit = 0)
        {
            return GetAllegati(codicePaziente, null, dataAggiornamento, tipiAllegato, limit);
        }

        public List<Beans.Allegato> GetAllegatiByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato)
        {
            return GetAllegati(codicePaziente, null, dataAggiornamento, tipiAllegato);
        }

        /// <summary>
        /// Same query as GetAllegati, plus an exact match on indirizzo.
        /// </summary>
        public List<Beans.Allegato> GetAllegatiByIndirizzo(string codicePaziente, string idMedico, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato, string indirizzo) // sostituisce GetListaVLettereAll

        {
            return GetAllegati_v2(codicePaziente, idMedico, dataAggiornamento, tipiAllegato, indirizzo);
        }

        public List<Beans.Allegato> GetAllegati(string codicePaziente, string idMedico, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato, int limit = 0)
        {
            return GetAllegati_v2(codicePaziente, idMedico, dataAggiornamento, tipiAllegato, null, limit);
        }

        // vedi anche getVLettereAll e getAggLetterePaziente
        public List<Beans.Allegato> GetAllegati(string codicePaziente, string idMedico, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato) // sostituisce GetListaLLetteraAll
        {
            return GetAllegati_v2(codicePaziente, idMedico, dataAggiornamento, tipiAllegato, null);
        }
        
        /// <summary>
        /// Builds SQL over cart_immagini aliased i. Every filter is optional, and with none of them
        /// the criterion stays null. A doctor id adds a join to nos_002 on codice and filters on
        /// n.pa_medi. Results come newest data_open first, truncated by LIMIT when limit is
        /// positive. Exceptions are logged and rethrown.
        /// </summary>
        public List<Beans.Allegato> GetAllegati_v2(string codicePaziente, string idMedico, Nullable<DateTime> dataAggiornamento, List<Beans.TipoAllegato> tipiAllegato, string indirizzo, int limit = 0)
        {
            try
            {
                List<Beans.Allegato> ritorno = new List<Beans.Allegato>();

                List<ICriterion> criterioni = new List<ICriterion>();

                string sql = "SELECT * from cart_immagini i ";

                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    criterioni.Add(Restrictions.Eq("i.codice", DbType.String, codicePaziente));
                }

                if (!string.IsNullOrEmpty(idMedico))
                {
                    // The base SQL ends with a space, which is why this fragment can start without
                    // one.
                    sql += "JOIN nos_002 n on n.codice = i.codice ";
                    criterioni.Add(Restrictions.Eq("n.pa_medi", DbType.String, idMedico));
                }

                if (dataAggiornamento.HasValue)
                {
                    // The comparison is strict, so a row whose data_upd equals the given time is
                    // not returned.
                    criterioni.Add(Restrictions.Gt("i.data_upd", DbType.DateTime, dataAggiornamento.Value));
                }

                if (tipiAllegato != null)
                {
                    List<object> tipi = new List<object>();
                    foreach (Beans.TipoAllegato tipo in tipiAllegato)
                    {
                        string tipoAttesto = Beans.Utils.ConvertTipoAllegato(tipo);
                        // Types that convert to null or empty are dropped. If all of them drop, no
                        // tipo filter is added and every type is returned, not none.
                        if (!string.IsNullOrEmpty(tipoAttesto))
                        {
                            tipi.Add(tipoAttesto);
                        }
                    }

                    if (tipi.Count > 0)
                    {
                        criterioni.Add(Restrictions.In("i.tipo", DbType.String, tipi));
                    }
                }


                if (!string.IsNullOrEmpty(indirizzo))
                {
                    criterioni.Add(Restrictions.Eq("i.indirizzo", DbType.String, indirizzo));
                }

                ICriterion criterio = null;
                if (criterioni.Count != 0)
                {
                    if (criterioni.Count > 1)
                    {
                        criterio = Restrictions.And(criterioni.ToArray());
                    }
                    else
                    {
                        criterio = criterioni[0];
                    }
                }


                string orderByClause = " ORDER BY i.data_open desc ";
                // Example: limit 5 gives " ORDER BY i.data_open desc  LIMIT 5". Zero or a negative
                // value adds nothing.
                if (limit > 0) orderByClause += " LIMIT " + limit.ToString();

                List<cart_immagini> lista = Storage.LoadData<cart_immagini>(sql, criterio, orderByClause);
                if (lista.Count > 0)
                {
                    foreach (cart_immagini img in lista)
                    {
                        Beans.Allegato ok = MappaAllegato(img);
                        if (ok != null)
                        {
                            ritorno.Add(ok);
                        }
                    }
                }

                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        // vedi anche getVLettereAll e getAggLetterePaziente
        public List<Beans.Allegato> GetAllegati(Nullable<DateTime> dataAggiornamento)
        {
            // All patients and all types, limited only to rows updated after the given time (or
            // every row when it is null).
            return GetAllegatiByPatient(null, dataAggiornamento, null);
        }

        /// <summary>
        /// Copies a row into a new Allegato. Patient and doctor ids that fail to construct are
        /// handled locally, and any other exception is logged and rethrown.
        /// </summary>
        private Beans.Allegato MappaAllegato(cart_immagini cartimg)
        {
            try
            {
                Beans.Allegato unAllegato = new Beans.Allegato();

                // When building an IdMwPatient from codice throws, the same code is wrapped in
                // IdMwGeneric instead.
                try
                {
                    unAllegato.IdPazienteMw = new IdMwPatient(cartimg.codice);
                }
                catch
                {
                    unAllegato.IdPazienteMw = new IdMwGeneric(cartimg.codice);
                }

                unAllegato.DataInserimento = cartimg.data_open; // data_open è la data di creazione della lettera prezsente in cart_immagini
                unAllegato.DataAggiornamento = cartimg.data_upd; // data_upd è la data di aggiornamento della lettera prezsente in cart_immagini

                unAllegato.Id = cartimg.rowid;

                // Adds the hours and minutes in ora to data_open. Example: "14:05" adds 14 hours
                // and 5 minutes. A value with no colon, with a non-numeric part, or like
                // "14:05:30" (its minute part "05:30" does not parse) leaves DataInserimento
                // unchanged.
                if (!string.IsNullOrEmpty(cartimg.ora))
                {
                    if (unAllegato.DataInserimento.HasValue && cartimg.ora.Contains(":"))
                    {
                        string ore = cartimg.ora.Substring(0, cartimg.ora.IndexOf(":"));
                        string minuti = cartimg.ora.Substring(cartimg.ora.IndexOf(":") + 1);

                        int p1, p2;
                        if (Int32.TryParse(ore, out p1) && Int32.TryParse(minuti, out p2))
                        {
                           unAllegato.DataInserimento = unAllegato.DataInserimento.Value.AddHours(p1);
                           unAllegato.DataInserimento = unAllegato.DataInserimento.Value.AddMinutes(p2);
                        }
                    }
                }

                try
                {
                    // A userid that cannot become an IdMwUser leaves IdMedico as the new Allegato
                    // had it.
                    unAllegato.IdMedico = new IdMwUser(cartimg.userid);
                }
                catch
                {
                }

                unAllegato.Tipo = Beans.Utils.ConvertTipoAllegato(cartimg.tipo); // tipo di alg. T,I,A
                unAllegato.NomeFile = cartimg.indirizzo;
                unAllegato.Pagina = cartimg.numero; // priorità nell'indirizzo
                unAllegato.Annotazione = cartimg.note;

                unAllegato.Testo = cartimg.dati;

                unAllegato.Riferimento = cartimg.tabella;

               
                return unAllegato;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds a row from an Allegato. data_open comes from DataInserimento, then Data, then the
        /// current time, and data_upd falls back to data_open. time_last copies data_upd. Any
        /// exception is logged and produces null, which callers treat as "skip this item".
        /// </summary>
        private cart_immagini MappaAllegato(Allegato allegato)
        {
            try
            {
                cart_immagini cart = new cart_immagini();

                // A null patient id leaves codice unset rather than failing.
                if (allegato.IdPazienteMw != null)
                {
                    cart.codice = allegato.IdPazienteMw.IdStr;
                }

                if (allegato.DataInserimento.HasValue)
                {
                    cart.data_open = allegato.DataInserimento.Value;
                }
                else if (allegato.Data.HasValue)
                {
                    cart.data_open = allegato.Data.Value;
                }
                else
                {
                    cart.data_open = DateTime.Now;
                }

                if (allegato.DataAggiornamento.HasValue)
                {
                    cart.data_upd = allegato.DataAggiornamento.Value;
                }
                else
                {
                    cart.data_upd = cart.data_open;
                }

                cart.dati = allegato.Testo;
                cart.indirizzo = allegato.NomeFile;
                cart.note = allegato.Annotazione;
                cart.numero = allegato.Pagina;
                // ora stores data_open's time as "HH:mm". Example: 09:30 gives "09:30", the format
                // the reading overload parses back.
                cart.ora = cart.data_open.ToString("HH:mm");
                cart.rowid = allegato.Id;
                if (allegato.Tipo.HasValue)
                {
                    cart.tipo = Beans.Utils.ConvertTipoAllegato(allegato.Tipo.Value);
                }
                else
                {
                    cart.tipo = "d"; // default alla lettera
                }

                cart.tabella = allegato.Riferimento;

                cart.time_last = cart.data_upd;

                // A null IdMedico throws here. The catch below turns that into a null return: Store
                // skips the item, Delete maps it again with its userId, GetDbModel leaves it out.
                cart.userid = allegato.IdMedico.IdStr;              

                return cart;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);

                return null;
            }
        }

        /// <summary>
        /// Cuts text into consecutive pieces of length par, with the last one holding the
        /// remainder. Example: 20000 characters with par 8190 give 8190, 8190 and 3620. Null, empty
        /// or whitespace-only text gives an empty list. par must be positive, because zero would
        /// never advance i.
        /// </summary>
        private List<String> getDati (String datiLunghi, int par)
        {
            List<String> ritorno = new List<String>();
            if(string.IsNullOrWhiteSpace(datiLunghi))
            {
                return ritorno;
            }
            for (int i = 0; i < datiLunghi.Length; i = i + par)
            {
                if (i + par < datiLunghi.Length)
                {
                    String prefix = datiLunghi.Substring(i, par);
                    ritorno.Add(prefix);                    
                }
                else
                {
                    String prefix = datiLunghi.Substring(i);
                    ritorno.Add(prefix);
                }
            }
            return ritorno;
        }

        /// <summary>
        /// Changes and returns the same instance, stamping DataAggiornamento with the current time
        /// so the saved page shows an update.
        /// </summary>
        private Beans.Allegato aggiornaTestoAllegato(Beans.Allegato a, String nuovoTesto)
        {
            a.Testo = nuovoTesto;
            a.DataAggiornamento = DateTime.Now;
            return a;
        }

        /// <summary>
        /// Builds an unsaved Multiplo page with the given rowid, page number and note. A blank
        /// userid leaves IdMedico unset, which makes MappaAllegato return null for it when stored.
        /// </summary>
        private Beans.Allegato creaAllegatoBlob(String rowid, String codicePaziente, String riferimento, int numero, String nota, String testo, String userid)
        {
            Beans.Allegato a = new Beans.Allegato();
            a.Id = rowid;
            // There is no IdMwGeneric fallback here, so a code IdMwPatient rejects makes this
            // throw.
            a.IdPazienteMw = new IdMwPatient(codicePaziente);
            a.Riferimento = riferimento;
            a.Tipo = TipoAllegato.Multiplo;
            a.Data = DateTime.Now;
            a.DataAggiornamento = DateTime.Now;
            a.Pagina = numero;
            a.Annotazione = nota;
            a.Testo = testo;
            if(!(string.IsNullOrWhiteSpace(userid)))
            {
                try
                {
                    a.IdMedico = new IdMwUser(userid);
                }
                catch
                {
                    a.IdMedico = new IdMwGeneric(userid);
                }
                
            }

            return a;
        }
        
        /// <summary>
        /// Brings the existing pages of an attachment in line with a new list of pieces. It walks
        /// the existing Multiplo pages (ordered by numero) against piece indexes. A matching page
        /// gets its text replaced, a page below the current index is deleted, and a page above it
        /// is deleted if it lies past the last piece, otherwise the gap is filled with a new page.
        /// Example: existing pages 0, 2 and 3 with two pieces: page 0 is updated, pages 2 and 3 are
        /// deleted, and page 1 is created after the loop.
        /// </summary>
        private void spezzaAllegato(cart_immagini cartOriginale, List<String> datiSpezzati, bool forceInsert)
        {
            List<Beans.Allegato> nuoviAll = new List<Allegato>();
            List<Beans.Allegato> daCancellare = new List<Allegato>();


            String codicePaziente = cartOriginale.codice;
            String rowid = cartOriginale.rowid;
            String riferimento = cartOriginale.tabella;

            // uso getAlleg..ma in quel caso NON salvo il primo in db e lo elimino
            
            List<Beans.Allegato> all = GetAllegatiByRowid(codicePaziente, rowid, riferimento, TipoAllegato.Multiplo, true);

            int pezzo = 0;
            int sentinella = -1;


            for (int a = 0; a < all.Count; )
            {
                bool doNot = true;

                // Once every piece has an owner, the remaining existing pages are marked for
                // deletion from this index on.
                if (pezzo == datiSpezzati.Count)
                {
                    sentinella = a;
                    break;
                }

                if (pezzo == all[a].Pagina)
                {
                    nuoviAll.Add(aggiornaTestoAllegato(all[a], datiSpezzati[pezzo]));
                    pezzo++;
                }
                else if (pezzo > all[a].Pagina)
                {
                    // A second page with a numero already used (a duplicate) lands here and is
                    // deleted.
                    daCancellare.Add(all[a]);
                }
                else if (pezzo < all[a].Pagina)
                {
                    if(all[a].Pagina >= datiSpezzati.Count)
                    {
                        daCancellare.Add(all[a]);
                    }
                    else
                    { 
                        logger.Warn("Pagina mancante");
                        // buco, aggiungiamo. Generiamo l'uid
                        String newId = null;
                        String newNote = null;
                        // Piece 0 keeps the original rowid and note, so the attachment keeps its
                        // identity. Later pieces get a fresh id from getUid6 and store the
                        // original rowid in note, which is how GetAllegatiByRowid finds them as
                        // children.
                        if(pezzo == 0)
                        {
                            newId = cartOriginale.rowid;
                            newNote = cartOriginale.note;
                        }
                        else
                        {
                            newId = MilleBridgeUtility.getUid6();
                            newNote = rowid;
                        }
                        Beans.Allegato nuovoAllegato = creaAllegatoBlob(newId, codicePaziente, riferimento, pezzo, newNote, datiSpezzati[pezzo], cartOriginale.userid);
                        nuoviAll.Add(nuovoAllegato);
                        pezzo++;
                        // mappa e aggiungi nuovi allegati (senza insrirli in DB)
                        doNot = false;
                    }
                }

                // When a gap was filled, a is not advanced, so the same existing page is compared
                // again with the next piece index.
                if(doNot)
                {
                    a = a + 1;
                }
            }

             while (pezzo < datiSpezzati.Count)
             {               
                String newId = null;
                String newNote = null;
                // Pieces left over after the walk become new pages, following the same id and note
                // rule as gap filling.
                if (pezzo == 0)
                {
                    newId = cartOriginale.rowid;
                    newNote = cartOriginale.note;
                }
                else
                {
                    newId = MilleBridgeUtility.getUid6();
                    newNote = rowid;
                }
                Beans.Allegato nuovoAllegato = creaAllegatoBlob(newId, codicePaziente, riferimento, pezzo, newNote, datiSpezzati[pezzo], cartOriginale.userid);
                nuoviAll.Add(nuovoAllegato);
                pezzo++;            
            }

            if (sentinella != -1 && sentinella < all.Count)
            {
                for (int aa = sentinella; aa < all.Count; aa++)
                {
                    daCancellare.Add(all[aa]);
                }
            }

            if (nuoviAll.Count > 0)
            {
                // Truncation checking is off so the pieces, each within the limit, go straight to
                // the database and are not split again.
                Store(nuoviAll, forceInsert, false);
            }
            if (daCancellare.Count > 0)
            {
                // Removed pages are recorded in delstory under the original row's userid.
                Delete(daCancellare, new IdMwUser(cartOriginale.userid), true);
            }

        }

        /// <summary>
        /// Saves attachments with the length checks on, so long text is split into pages instead of
        /// being inserted whole.
        /// </summary>
        public bool Store(List<Allegato> allegati, bool forceInsert) // sostituisce saveLetteraAll
        {
            return Store(allegati, forceInsert, true);
        }

   

        /// <summary>
        /// Maps each attachment to a row and runs it through LenghtChecker. With
        /// checkIfMustTruncate on, empty dati is inserted, a long text with blank tipo or any tipo
        /// "X" text goes to spezzaAllegato, a long text of any other type throws, and the rest is
        /// inserted. Returns true when any split ran or when SaveOnDb's count equals
        /// allegati.Count. That count includes null, skipped and split items, so those can leave
        /// the result false.
        /// </summary>
        private bool Store (List<Allegato> allegati, bool forceInsert, bool checkIfMustTruncate)
        {
            try
            {
                if (allegati == null)
                {
                    return false;
                }

                bool ritorno = false;

                List<cart_immagini> daInserire = new List<cart_immagini>();

                List<Object> daSalvare = new List<Object>();
                foreach (Allegato allegato in allegati)
                {
                    if (allegato != null)
                    {                        
                        cart_immagini allegatoCast = this.MappaAllegato(allegato);
                        if (allegatoCast == null)
                        {
                            // Rows that fail to map, for example those without IdMedico, are
                            // skipped silently and still count toward allegati.Count below.
                            continue;
                        }
                        cart_immagini allegatoCastPostLC = LenghtChecker.GetInsertableObject<cart_immagini>(allegatoCast, false);

                        if (checkIfMustTruncate)
                        {

                            if(string.IsNullOrWhiteSpace(allegatoCastPostLC.dati))
                            {
                                daInserire.Add(allegatoCastPostLC);
                            }

                            else if (string.IsNullOrWhiteSpace(allegatoCastPostLC.tipo) && allegatoCastPostLC.dati.Length > maxSizeTesto)
                            {
                                logger.Warn("Campo dati troppo lungo - genera errori nella vecchia sincronizzazione");
                                List<String> datiSpezzati = getDati(allegatoCastPostLC.dati, maxSizeTesto);
                                spezzaAllegato(allegatoCastPostLC, datiSpezzati, forceInsert);
                                ritorno = true;
                            }
                            else if (allegatoCastPostLC.dati.Length > maxSizeTesto && !string.Equals(allegatoCastPostLC.tipo, "X", StringComparison.OrdinalIgnoreCase))
                            {
                                logger.Error("Campo dati troppo lungo - genera errori nella vecchia sincronizzazione");
                                // This is logged and rethrown by the handler below. The rows
                                // gathered so far in daInserire are not saved, but splits done for
                                // earlier items have already written through spezzaAllegato.
                                throw new Exception("Lunghezza eccessiva nel campo testo");
                            }                            
                            else if (string.Equals(allegatoCastPostLC.tipo, "X", StringComparison.OrdinalIgnoreCase))
                            {
                                // Type "X" text is always routed through spezzaAllegato, even when
                                // it fits in one piece, so stale extra pages are reconciled.
                                List<String> datiSpezzati = getDati(allegatoCastPostLC.dati, maxSizeTesto);
                                if (datiSpezzati.Count > 1)
                                {
                                    logger.Warn("Campo dati troppo lungo - genera errori nella vecchia sincronizzazione");
                                }
                                spezzaAllegato(allegatoCastPostLC, datiSpezzati, forceInsert);
                                ritorno = true;
                            }
                            else
                            {
                                daInserire.Add(allegatoCastPostLC);
                            }
                        }
                        else
                        {
                            daInserire.Add(allegatoCastPostLC);
                        }
                    }
                }

                if (daInserire.Count > 0)
                {
                    // SaveOnDb takes a list of row lists, the same shape Insert builds from the
                    // dictionary.
                    daSalvare.Add(daInserire);
                    if (this.SaveOnDb(daSalvare, forceInsert) == allegati.Count)
                    {
                        ritorno = true;
                    }
                }

                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);

                throw ex;
            }
        }

        // sostituisce il metodo EliminaLetteraAll
        public int Delete(List<Beans.Allegato> allegati, IdMwUser userId, bool inserisciInDelStory)
        {
			// Deletes the rows matching each attachment's codice, rowid, numero and tipo. It
			// returns -1 for a null list, otherwise the sum of what Storage.DeleteData reports.
			// When inserisciInDelStory is true, each deletion also writes a delstory row under
			// userId.
			if (allegati == null)
			{
				return -1;
			}

            int ritorno = 0;

            List<cart_immagini> daCancellare = new List<cart_immagini>();

            try
            {
                foreach (Beans.Allegato all in allegati)
                {
                    if (all != null)
                    {
                        cart_immagini cart = MappaAllegato(all);
                        // A row that fails to map only because IdMedico is null is mapped again
                        // with userId lent as IdMedico, and the attachment's null IdMedico is then
                        // put back.
                        if (cart == null && all.IdMedico == null && userId != null)
                        {
                            all.IdMedico = userId;
                            cart = MappaAllegato(all);
                            all.IdMedico = null;
                        }
                        // A row that still maps to null is added anyway. Reading its fields in the
                        // loop below throws, that loop's handler logs it, and the item is skipped.
                        daCancellare.Add(cart);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            foreach (cart_immagini cart in daCancellare)
            {
                try
                {

                    List<ICriterion> criterioni = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(cart.codice))
                    {
                        criterioni.Add(Restrictions.Eq("codice", DbType.String, cart.codice));                        
                    }
                    if (!string.IsNullOrEmpty(cart.rowid))
                    {
                        criterioni.Add(Restrictions.Eq("rowid", DbType.String, cart.rowid));
                    }

                    // A negative numero leaves out the page filter, so every page with the other
                    // keys matches.
                    if (cart.numero >= 0)
                    {
                        criterioni.Add(Restrictions.Eq("numero", DbType.Int32, cart.numero));
                    }

                    if (!string.IsNullOrEmpty(cart.tipo))
                    {
                        criterioni.Add(Restrictions.Eq("tipo", DbType.String, cart.tipo));
                    }

                    ICriterion criterio = null;
                    if (criterioni.Count != 0)
                    {
                        if (criterioni.Count > 1)
                        {
                            criterio = Restrictions.And(criterioni.ToArray());
                        }
                        else
                        {
                            criterio = criterioni[0];
                        }
                    }
                    delstory ds = null;

                    // The delstory row records patient, rowid and table for the deletion. A null
                    // userId throws here and skips only this item.
                    if (inserisciInDelStory)
                    {
                        ds = new delstory();
                        ds.codice = cart.codice;
                        ds.data_upd = DateTime.Now;
                        ds.ds_id = GetDelStoryUniqueId();
                        ds.riga_id = cart.rowid;
                        ds.tabella = "cart_immagini";
                        ds.time_last = ds.data_upd;
                        ds.userid = userId.IdStr;
                    }

                     // Each row has its own try block, so one failed deletion does not stop the
                     // rest.
                     ritorno += Storage.DeleteData<cart_immagini>(criterio, ds);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }

            return ritorno;
        }

        // se il valore di un parametro è definito lo aggiorno, altrimenti lascio invariato (se rowid è definito allora pagina deve esserlo e crea duplicati) allegato è un oggetto MilleBridge, che ho assunto essere come attesto vecchia sincronizzazione

        public int UpdateAllegato(Beans.Allegato a, string rowid, string riferimento, Nullable<int> pagina, string nota, IIdMw userId, bool aggiungiADelStory = false)
        {
           // Returns -1 on any failure, including a null attachment or user, which are thrown and
           // caught below. Otherwise it returns what Storage.UpdateData reports. Columns are
           // assigned only for the arguments that are set, apart from the timestamps and the user.
           int ritorno = -1;

            try
            {
                if (a == null)
                {
                    throw new Exception("Allegato null, impossibile effettuare UPDATE");
                }

                if (userId == null)
                {
                    throw new Exception("Userid null, impossibile effettuare UPDATE");
                }

                // Changing the page without a distinct new rowid would give two rows the same key.
                // So a blank rowid, or one equal to the current id, is replaced by a getUid6
                // value, and the old rowid is recorded in delstory.
                if (pagina.HasValue && a.Pagina != pagina.Value)
                {
                    if(string.IsNullOrWhiteSpace(rowid))
                    {
                        rowid = MilleBridgeUtility.getUid6();
                        aggiungiADelStory = true;

                    }
                    else if (a.Id == rowid)
                    {
                        rowid = MilleBridgeUtility.getUid6();
                        aggiungiADelStory = true;
                    }
                }

                List<ICriterion> assegnazioni = new List<ICriterion>();

                if (!string.IsNullOrEmpty(rowid))
                {
                    assegnazioni.Add(Restrictions.Eq("rowid", DbType.String, rowid));
                }

                if (!string.IsNullOrEmpty(riferimento))
                {
                    assegnazioni.Add(Restrictions.Eq("tabella", DbType.String, riferimento));
                }

                if (pagina.HasValue)
                {
                    assegnazioni.Add(Restrictions.Eq("numero", DbType.Int32, pagina));
                }
                if (!string.IsNullOrEmpty(nota))
                {
                    assegnazioni.Add(Restrictions.Eq("note", DbType.String, nota));
                }

                DateTime timeNow = DateTime.Now;
                // The update time, time_last and user are always written.
                assegnazioni.Add(Restrictions.Eq("data_upd", DbType.DateTime, timeNow));
                assegnazioni.Add(Restrictions.Eq("time_last", DbType.DateTime, timeNow));
                assegnazioni.Add(Restrictions.Eq("userid", DbType.String, userId.IdStr));

                // The WHERE clause finds the current row by its existing rowid, codice, numero and
                // tipo. A null IdPazienteMw or Tipo throws here and the method returns -1.
                ICriterion criterio = Restrictions.And(new List<ICriterion>()
                    {
                        Restrictions.Eq("rowid", DbType.String, a.Id),
                        Restrictions.Eq("codice", DbType.String, a.IdPazienteMw.IdStr),
                        Restrictions.Eq("numero", DbType.Int32, a.Pagina),
                        Restrictions.Eq("tipo", DbType.String, Beans.Utils.ConvertTipoAllegato(a.Tipo.Value))
                    }.ToArray());

                delstory ds = null;

                if (aggiungiADelStory)
                {

                    ds = new delstory();
                    ds.codice = a.IdPazienteMw.IdStr;
                    ds.data_upd = DateTime.Now;
                    ds.ds_id = GetDelStoryUniqueId();
                    ds.riga_id = a.Id;
                    ds.tabella = "cart_immagini";
                    ds.time_last = ds.data_upd;
                    ds.userid = userId.IdStr;
                }

                ritorno = Storage.UpdateData<DBModel.cart_immagini>(assegnazioni, criterio, ds);

            }

            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return ritorno;
        }

        public List<Allegato> GetAllegatiNonSuCloud (IIdMw idMedico, IIdMw codicePaziente)
        {
            return GetAllegatiNonSuCloud(idMedico, codicePaziente, null, null);
        }

        /// <summary>
        /// Finds rows with a non-empty indirizzo, tipo "i" or "d", and no dati. An optional
        /// data_open range (both ends inclusive), patient and doctor can narrow the result, and the
        /// doctor adds the nos_002 join. No ordering is applied. Errors are logged and whatever was
        /// mapped so far is returned.
        /// </summary>
        public List<Allegato> GetAllegatiNonSuCloud (IIdMw idMedico, IIdMw codicePaziente, DateTime? dataDa, DateTime? dataA) // sostituisce getVMancLetteAll
        {
            List<Allegato> ritorno = new List<Allegato>();


            try
            {
                string sql = "SELECT * from cart_immagini i ";
                List<ICriterion> criterioni = new List<ICriterion>();

                // A string comparison greater than '' keeps only non-empty values, and NULL fails
                // the comparison too.
                criterioni.Add(Restrictions.Gt("i.indirizzo", DbType.String, ""));

                List<ICriterion> tipiAll = new List<ICriterion>();
                tipiAll.Add(Restrictions.Eq("i.tipo", DbType.String, "i"));
                tipiAll.Add(Restrictions.Eq("i.tipo", DbType.String, "d"));

                criterioni.Add(Restrictions.Or(tipiAll.ToArray()));

                // coalesce lets NULL and empty dati both match the empty string.
                criterioni.Add(Restrictions.Eq("coalesce(i.dati, '')", DbType.String, ""));

                if (dataDa.HasValue)
                {
                    criterioni.Add(Restrictions.Ge("i.data_open", DbType.Date, dataDa.Value));
                }

                if (dataA.HasValue)
                {
                    criterioni.Add(Restrictions.Le("i.data_open", DbType.Date, dataA.Value));
                }
                if (codicePaziente != null && !string.IsNullOrEmpty(codicePaziente.IdStr))
                {
                    criterioni.Add(Restrictions.Eq("i.codice", DbType.String, codicePaziente.IdStr));
                }

                if (idMedico != null && !string.IsNullOrEmpty(idMedico.IdStr))
                {
                    sql += " JOIN nos_002 n on n.codice = i.codice ";
                    criterioni.Add(Restrictions.Eq("n.pa_medi", DbType.String, idMedico.IdStr));
                }


                ICriterion criterio = Restrictions.And(criterioni.ToArray());

                List<cart_immagini> lista = Storage.LoadData<cart_immagini>(sql, criterio, null);

                if (lista.Count > 0)
                {
                    foreach (cart_immagini img in lista)
                    {
                        Beans.Allegato ok = MappaAllegato(img);
                        if (ok != null)
                        {
                            ritorno.Add(ok);
                        }
                    }
                }


                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return ritorno;
        }

        /// <summary>
        /// Maps one attachment and adds the checked row to the type-keyed dictionary that Insert
        /// reads later. Attachments that map to null are left out.
        /// </summary>
        public void GetDbModel(Allegato objAllegato, Dictionary<System.Type, System.Collections.IList> dizDbModel)
        {
            cart_immagini imm = MappaAllegato(objAllegato);
			if ( imm != null )
			{
                imm = LenghtChecker.GetInsertableObject<cart_immagini>(imm, true);
                this.AddToDictionary<cart_immagini>(dizDbModel, imm);
            }
        }

        /// <summary>
        /// Saves whatever cart_immagini rows the dictionary holds. Returns true only if SaveOnDb
        /// reports more than zero. A missing key returns false, and an exception (for example a
        /// null dictionary) is logged and returns false.
        /// </summary>
        public bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool ritorno = false;

            List<Object> daSalvare = null;

            try
            {
                daSalvare = new List<object>();

                if (dizDbModel.ContainsKey(typeof(cart_immagini)))
                {
                    daSalvare.Add(dizDbModel[typeof(cart_immagini)]);
                }

                if (daSalvare.Count > 0)
                {
                    if (this.SaveOnDb(daSalvare, forceInsert) > 0)
                    {
                        ritorno = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }

            return ritorno;
        }

        public List<Allegato> GetFascicoli(string codicePaziente)
        {
            // An empty code gives null, while a storage error gives an empty list, so callers can
            // tell the two apart.
            if (string.IsNullOrEmpty(codicePaziente))
            {
                return null;
            }

            List<Allegato> ritorno = new List<Allegato>();

            try
            {
               ritorno = Storage.GetFascicoli(codicePaziente);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return ritorno;
        }

        /// <summary>
        /// Returns every attachment in each folder (a root row plus the rows whose note points to
        /// it) for a patient, with IdEsterno set to the root's rowid. With dataAgg, only folders in
        /// which some member row was updated after that time and opened on or after its date are
        /// included. An empty code gives null, and storage errors give an empty or partial list.
        /// </summary>
        public List<Allegato> GetFascicoliAggiornati(string codicePaziente, DateTime? dataAgg)
        {
            if (string.IsNullOrEmpty(codicePaziente))
            {
                return null;
            }
            string sql = @"WITH fascicoli as(
                select distinct i.rowid, i. codice
                from cart_immagini  i
                join cart_immagini tabAll on i.codice = tabAll.codice and (i.rowid = tabAll.Note or i.rowid = tabAll.rowid) and i.tabella = tabAll.tabella";

            List<ICriterion> critFasc = new List<ICriterion>();
            critFasc.Add(Restrictions.Eq("i.codice", DbType.String, codicePaziente));

            if (dataAgg.HasValue)
            {
                critFasc.Add(Restrictions.Gt("tabAll.data_upd", DbType.DateTime, dataAgg.Value));                
                critFasc.Add(Restrictions.Ge("tabAll.data_open", DbType.DateTime, dataAgg.Value.Date));                
            }
            
            // The patient criterion is always first, so And is needed only when the date filters
            // were added.
            ICriterion critFascCompleto = critFasc[0];
            if(critFasc.Count > 1)
            {
                critFascCompleto = Restrictions.And(critFasc.ToArray());
            }

            // This text starts with AND and closes the fascicoli CTE, so it forms valid SQL only
            // when placed after the criterion. It drops "X" rows and blank rowids, and drops rows
            // whose note points to an existing row, so only roots remain. For cart_accert roots
            // sharing indirizzo and a non-blank note, it keeps only the one with the highest
            // rowid.
            string whereString = @" AND coalesce(i.tipo, '') <> 'X' AND  coalesce(i.rowid,'') > ''
                AND NOT EXISTS (select b.rowid from cart_immagini b where b.codice = i.codice and b.rowid = i.note AND coalesce(b.rowid, '') > '')
                AND NOT EXISTS (select c.rowid from cart_immagini c where c.codice = i.codice and i.indirizzo = c.indirizzo and c.tabella = 'cart_accert' and c.note = i.note AND c.rowid > i.rowid AND i.tabella = 'cart_accert' AND i.note > ' ')
                AND coalesce(tabAll.tipo, '') <> 'X' AND coalesce(tabAll.rowid,'') > ''
                ), 
                allegati as(
                select allFascicolo.*, f.rowid as id_fascicolo
                from cart_immagini allFascicolo
                join fascicoli f on (allFascicolo.ROWID = f.rowid or allFascicolo.note = f.rowid) and allFascicolo.codice = f.codice
                where coalesce(allFascicolo.tipo, '') <> 'X' AND coalesce(allFascicolo.rowid,'') > ''
                ) SELECT * from allegati";

            List<Allegato> ritorno = new List<Allegato>();
            try
            {
                List<cart_immagini_con_fascicolo> lista = Storage.LoadData<cart_immagini_con_fascicolo>(sql, critFascCompleto, whereString);
                if (lista.Count > 0)
                {
                    foreach (cart_immagini_con_fascicolo img in lista)
                    {
                        // The folder row is accepted by the cart_immagini overload, so the same
                        // mapping applies and id_fascicolo is copied afterwards.
                        Beans.Allegato ok = MappaAllegato(img);
                        

                        if (ok != null)
                        {
                            ok.IdEsterno = img.id_fascicolo;
                            ritorno.Add(ok);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return ritorno;
        }

        /// <summary>
        /// Lists a patient's Testo and Documento rows, newest first, leaving out rows whose note is
        /// the id of one of those letters. Example: letter A and letter B with note A give only A.
        /// An empty code gives null, and errors are logged.
        /// </summary>
        private List<Allegato> _GetFascicoli(string codicePaziente)
        {
            if (string.IsNullOrEmpty(codicePaziente))
            {
                return null;
            }

            List<Allegato> ritorno = new List<Allegato>();


            try
            {
                // 1) devo prima prendermi le lettere
                List<Beans.TipoAllegato> lista_tipi = new List<TipoAllegato>();
                lista_tipi.Add(TipoAllegato.Testo);
                lista_tipi.Add(TipoAllegato.Documento);
                // No doctor, date or limit is passed, so every Testo and Documento row of the
                // patient is loaded.
                List<Allegato> lettere = GetAllegati(codicePaziente, null, null, lista_tipi);
                List<object> lstDaEscludere = new List<object>();
                if (lettere != null && lettere.Count > 0)
                {
                    foreach (Allegato let in lettere)
                    {
                        lstDaEscludere.Add(let.Id);
                    }
                }

                // 2) filtro dai risultati tutti quelli legati alle lettere testo
                List<ICriterion> criterioni = new List<ICriterion>();

                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    criterioni.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                }

                List<object> Tipi = new List<object>();
                if (lista_tipi != null && lista_tipi.Count > 0)
                {
                    foreach (Beans.TipoAllegato tipo in lista_tipi)
                    {
                        Tipi.Add(Beans.Utils.ConvertTipoAllegato(tipo));
                    }
                }
                if (Tipi.Count > 0)
                {
                    criterioni.Add(Restrictions.In("tipo", DbType.String, Tipi));
                }

                if (lstDaEscludere != null && lstDaEscludere.Count > 0)
                {
                    criterioni.Add(Restrictions.NotIn("note", DbType.String, lstDaEscludere).Or(Restrictions.IsNull("note")));
                }

                ICriterion criterio = Restrictions.And(criterioni.ToArray());

                string orderByClause = " order by data_open desc ";

                List<cart_immagini> lista = Storage.LoadData<cart_immagini>(criterio, orderByClause);
                if (lista.Count > 0)
                {
                    foreach (cart_immagini cartImg in lista)
                    {
                        Beans.Allegato ok = MappaAllegato(cartImg);
                        if (ok != null)
                        {
                            ritorno.Add(ok);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return ritorno;
        }

        // nota versione precedente scrive sul campo dati di cart_immagini lo allegato.
        public bool InserisciAllegatoCertificato_millepat_style (Beans.Certificato c, byte[] allegato)
        {
            // Replaces a certificate's attachment. It deletes the pages linked to the certificate,
            // encodes the bytes into a string, and stores that string as 3000-character Multiplo
            // pages with the length checks off. It returns false for an invalid certificate or a
            // failed deletion, and true when there are no bytes, after the old pages have been
            // deleted.
            if (c == null)
            {
                return false;
            }

            if (c.IdPazienteMw == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.IdPazienteMw.IdStr))
            {
                logger.Error("Certificato non valido");
                return false;
            }

            try
            {
                // cancella l'allegato precedente
                List<Beans.Allegato> alleCanc = GetAllegatiByIdCertificato(c.IdPazienteMw.IdStr, c.Id);
                if (alleCanc != null && alleCanc.Count > 0)
                {
                    // elimina quelle allegato cancellato e metto come user il medico in oggetto
                    Delete(alleCanc, new IdMwUser(c.IdMedicoRichiedente.IdStr), true);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }


            if (allegato != null && allegato.Length > 0)
            {

                List<Allegato> allegati = new List<Allegato>();
                // devo prima spezzare l'allegato e crearne diverse istanze (ogni allegato ha un numero massimo di caratteri salvabile), poi creare gli allegati in cart_imma quindi inserirli nelle pagine
                Utility.LzoWrapper lzoCompressor = new LzoWrapper();
                int chunkSize = 3000;

                try
                {
                    String strFile = lzoCompressor.EncryptToLzoString(allegato, true);
                    if (!string.IsNullOrWhiteSpace(strFile))
                    {

                    
                        // The condition reduces to i * chunkSize < length. Example: 7000
                        // characters give pages 0, 1 and 2 of 3000, 3000 and 1000, and exactly
                        // 6000 give two pages.
                        for (int i = 0; strFile.Length + chunkSize - i * chunkSize > chunkSize; i++)
                        {
                            Beans.Allegato objAllegato = new Allegato();
                            objAllegato.IdPazienteMw = c.IdPazienteMw;
                            objAllegato.DataAggiornamento = DateTime.Now;
                            objAllegato.Data = c.DataRegistrazione;
                            objAllegato.DataInserimento = c.DataRegistrazione;
                            objAllegato.Riferimento = "cart_certif";
                            objAllegato.Tipo = TipoAllegato.Multiplo;
                            objAllegato.IdMedico = c.IdMedicoRichiedente;

                            // questo sarà il primo elemento della lista di chunks, do l'id del certificato, in caso di sovrc. prendo l'id dell'oggetto del diz. 
                            if (i == 0)
                            {
                                // Page 0 takes the certificate id as rowid, which the cart_certif
                                // lookup above matches. Later pages hold that id in Annotazione
                                // and get their own id from the blank-id check below.
                                objAllegato.Id = c.Id;
                            }
                            else
                            {
                                objAllegato.Annotazione = c.Id;
                            }

                            if (string.IsNullOrWhiteSpace(objAllegato.Id))
                            {
                                objAllegato.Id = MilleBridgeUtility.getUid6();
                            }
                            objAllegato.Pagina = i;
                            objAllegato.Testo = strFile.Substring(i * chunkSize, Math.Min(strFile.Length - i * chunkSize, chunkSize));
                            allegati.Add(objAllegato);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An encoding or splitting failure is only logged, and Store then receives
                    // whatever pages were built. An empty list leads Store to return false.
                    logger.Error(ex);
                }

                // Checks are off because every page is already below maxSizeTesto, and a type "X"
                // page would otherwise go through spezzaAllegato again.
                return Store(allegati, false, false);
            }

            return true;
        }


        /// <summary>
        /// Looks up by rowid and codice only, ignoring type and page, and returns a result only
        /// when exactly one row matches. With an empty idAllegato only the patient filter applies,
        /// so a patient with exactly one row gets that row back.
        /// </summary>
        public Beans.Allegato GetAllegatoByID(string codicePaziente, string idAllegato) // sostituisce getLettera e GetLettera2
        {
            try
            {
                Beans.Allegato ritorno = null;

                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criterioni = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(idAllegato))
                    {
                        criterioni.Add(Restrictions.Eq("rowid", DbType.String, idAllegato));                      
                    }
                    if (!string.IsNullOrEmpty(codicePaziente))
                    {
                        criterioni.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    ICriterion criterio = null;
                    if (criterioni.Count != 0)
                    {
                        if (criterioni.Count > 1)
                        {
                            criterio = Restrictions.And(criterioni.ToArray());
                        }
                        else
                        {
                            criterio = criterioni[0];
                        }
                    }

                    List<cart_immagini> lista = Storage.LoadData<cart_immagini>(criterio, null);
                    if (lista.Count == 1)
                    {
                        ritorno = MappaAllegato(lista[0]);
                    }
                }

                return ritorno;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        // ********************** log4net.ILog
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AllegatiAdapter));
    }

    
}
