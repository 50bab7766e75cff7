/*
 * Maps rows of the cart_concessioni_pip table to authorization objects of type T and back, as a
 * base for concrete adapters. Either GetConcessioni overload loads rows from Storage and hands
 * them to getAbsList. That method creates one T per row, fills it with the first Mappa overload
 * and passes the row's incent_code to the subclass's CompleteAbstractObject. The second Mappa
 * overload builds a new row from an authorization.
 */
using Beans;
using Beans.Abstract;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using Utility;

namespace MilleBridge.Adapter.Abstract
{
    public abstract class AbstractConcessioneAdapter<T> :AbstractAdapter
    {
        public AbstractConcessioneAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Called once per loaded object, after Mappa has filled it, with that row's incent_code so
        /// the subclass can add data the row does not carry.
        /// </summary>
        protected abstract void CompleteAbstractObject(string codice, AbstractAutorizzazione abAuth);


        protected abstract T converter(AbstractAutorizzazione input);

        /// <summary>
        /// Runs the given SQL narrowed by the filter; the overload below uses the filter alone.
        /// </summary>
        protected List<AbstractAutorizzazione> GetConcessioni(string sql, ICriterion filter)
        {
            var conc_list = Storage.LoadData<cart_concessioni_pip>(sql, filter);
            return getAbsList(conc_list);
        }
        protected List<AbstractAutorizzazione> GetConcessioni(ICriterion filter)
        {
            var conc_list = Storage.LoadData<cart_concessioni_pip>(filter);
            return getAbsList(conc_list);
        }

        /// <summary>
        /// Returns an empty list when there are no rows. T must have AbstractAutorizzazione as its
        /// direct base type and a parameterless constructor; a class deriving further down fails
        /// the check and throws on the first row.
        /// </summary>
        private List<AbstractAutorizzazione> getAbsList(List<cart_concessioni_pip> conc_list)
        {
            List<AbstractAutorizzazione> absList = new List<AbstractAutorizzazione>();
            if (conc_list.Count > 0)
            {
                foreach (cart_concessioni_pip ccp in conc_list)
                {
                    if (typeof(T).BaseType == typeof(AbstractAutorizzazione))
                    {
                        AbstractAutorizzazione pt = (AbstractAutorizzazione)(object)Activator.CreateInstance(typeof(T));
                        string codice=Mappa(ccp, pt);
                        CompleteAbstractObject(codice, pt);
                        absList.Add(pt);
                    }
                    else throw new Exception("Impossibile creare oggetti che non implementano AbstractAutorizzazione");
                }
            }
            return absList;
        }

        protected string  Mappa(cart_concessioni_pip ccp, AbstractAutorizzazione pt)
        {
            try
            {
                try
                {
                    // If the IdMwPatient constructor throws on codice, the value is kept as a
                    // generic id instead.
                    pt.IdPazienteMw = new IdMwPatient(ccp.codice);
                }
                catch
                {
                    pt.IdPazienteMw = new IdMwGeneric(ccp.codice);
                }
                
                pt.Id = ccp.rowid;
                pt.DataAutorizzazione = ccp.data_autorizzazione;
                pt.NumeroAutorizzazione = ccp.numero_autorizzazione;
                if(ccp.data_fine_autorizz!=null)
                    pt.DataFineAutorizzazione = (DateTime)ccp.data_fine_autorizz;
                pt.Quantita = ccp.numero_massimo;
                pt.Note = ccp.note;
                try
                {
                    // When the IdMwUser constructor throws on a null or empty userid, IdMedico is
                    // left unset rather than given an empty generic id.
                    pt.IdMedico = new IdMwUser(ccp.userid);
                }
                catch
                {
                    if (!string.IsNullOrEmpty(ccp.userid))
                        pt.IdMedico = new IdMwGeneric(ccp.userid);
                }
                pt.DataAggiornamento = ccp.data_upd;
                // incent_code is not stored on the object; it is returned so getAbsList can pass
                // it to CompleteAbstractObject.
                return ccp.incent_code;
            }
            catch(Exception ex) { throw ex; }
            }
        protected cart_concessioni_pip Mappa(AbstractAutorizzazione concessione)
        {
            cart_concessioni_pip ccp = new cart_concessioni_pip();
            if(concessione.IdPazienteMw!=null)
                ccp.codice = concessione.IdPazienteMw.IdStr;
            ccp.rowid = concessione.Id;
            ccp.data_autorizzazione= concessione.DataAutorizzazione;
            ccp.numero_autorizzazione=concessione.NumeroAutorizzazione;
            if (concessione.DataFineAutorizzazione.HasValue)
            {
                // End dates with a year of 1970 or earlier are dropped, leaving data_fine_autorizz
                // null; a year of 1971 onward is copied.
                if (concessione.DataFineAutorizzazione.Value.Year > 1970)
                {
                    ccp.data_fine_autorizz = concessione.DataFineAutorizzazione;
                }
            }
            ccp.numero_massimo = concessione.Quantita;
            ccp.note = concessione.Note;
            if(concessione.IdMedico!=null)
                ccp.userid = concessione.IdMedico.IdStr;
            if (concessione.DataAggiornamento != null)
            {
                ccp.data_upd = concessione.DataAggiornamento.Value;
            }
            else ccp.data_upd = DateTime.Now;

            return ccp;

        }
    }
}
