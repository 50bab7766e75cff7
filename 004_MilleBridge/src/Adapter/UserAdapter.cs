using System;
using System.Collections.Generic;
using System.Data;
using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Reads the users (users table) and returns them as User beans. The holder /
    /// associate link is the figure row with fi_funz = 'S': fi_medi is the holder who chose
    /// the associate, ut_code the associate.
    /// </summary>
    public class UserAdapter : AbstractAdapter, IUserAdapter<IUser>
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(UserAdapter));

        private const string SELECT_TITOLARI = "select users.* from users join figure on figure.fi_medi = users.userid";
        private const string SELECT_ASSOCIATI = "select users.* from users join figure on figure.ut_code = users.userid";

        public UserAdapter(DBConnectionParams BackEnd) : base(BackEnd) { }

        /// <summary>
        /// The users that the holder idMW chose as associates.
        /// </summary>
        public List<IUser> GetAssociati(IIdMw idMW)
        {
            return LoadUsers(SELECT_ASSOCIATI, Restrictions.And(
                Restrictions.Eq("figure.fi_funz", DbType.String, "S"),
                Restrictions.Eq("figure.fi_medi", DbType.String, idMW.IdStr)));
        }

        /// <summary>
        /// The holders who chose idMW as associate; the list also includes the user
        /// itself (holder of its own database), so the caller finds its data too.
        /// </summary>
        public List<IUser> GetTitolariACuiSonoAssociato(IIdMw idMW)
        {
            List<IUser> titolari = LoadUsers(SELECT_TITOLARI, Restrictions.And(
                Restrictions.Eq("figure.fi_funz", DbType.String, "S"),
                Restrictions.Eq("figure.ut_code", DbType.String, idMW.IdStr),
                Restrictions.NotEq("figure.fi_medi", DbType.String, idMW.IdStr)));
            IUser io = GetUserFromId(idMW.IdStr);
            if (io != null)
            {
                titolari.Insert(0, io);
            }
            return titolari;
        }

        /// <summary>
        /// Null when no user has this userid.
        /// </summary>
        public IUser GetUserFromId(string idMW)
        {
            return First(LoadUsers(Restrictions.Eq("userid", DbType.String, idMW)));
        }

        /// <summary>
        /// Null when no user has this tax code; with several accounts on the same tax
        /// code, returns the first by userid.
        /// </summary>
        public IUser GetUserFromCF(string cf)
        {
            return First(LoadUsers(Restrictions.Eq("ut_cf", DbType.String, cf)));
        }

        public IUser GetUserFromUsername(string username)
        {
            return First(LoadUsers(Restrictions.Eq("nomepass", DbType.String, username)));
        }

        public List<IUser> GetList(TipoUtente role)
        {
            return LoadUsers(Restrictions.Eq("tipo_utente", DbType.String, TipoUtenteToString(role)));
        }

        public List<IUser> GetList(string cf, TipoUtente role)
        {
            return LoadUsers(Restrictions.And(
                Restrictions.Eq("ut_cf", DbType.String, cf),
                Restrictions.Eq("tipo_utente", DbType.String, TipoUtenteToString(role))));
        }

        public List<IUser> GetList()
        {
            return LoadUsers(null);
        }

        /// <summary>
        /// The guest users (sono_ospite = 'S').
        /// </summary>
        public List<IUser> GetOspiti()
        {
            return LoadUsers(Restrictions.Eq("sono_ospite", DbType.String, "S"));
        }

        /// <summary>
        /// The users of the same network practice (same accesso_pubblico) as the user userid.
        /// </summary>
        public List<IUser> GetUtentiMedicinaDiRete(string userid)
        {
            return ToUsers(Storage.LoadUsersNetWorkMedicine(userid));
        }

        public List<IUser> GetUsersInNetwork(string accesso_pubblico)
        {
            return LoadUsers(Restrictions.Eq("accesso_pubblico", DbType.String, accesso_pubblico));
        }

        /// <summary>
        /// Deletes the user with its tokens and options.
        /// </summary>
        public bool DeleteUser(string userId)
        {
#pragma warning disable 618
            return Storage.DeleteUser(userId);
#pragma warning restore 618
        }

        private List<IUser> LoadUsers(ICriterion filter)
        {
            return LoadUsers("select * from users", filter);
        }

        private List<IUser> LoadUsers(string sql, ICriterion filter)
        {
            try
            {
                return ToUsers(Storage.LoadData<users>(sql, filter, "ORDER BY users.userid"));
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        private static IUser First(List<IUser> lista)
        {
            return lista.Count > 0 ? lista[0] : null;
        }

        private List<IUser> ToUsers(List<users> righe)
        {
            List<IUser> lista = new List<IUser>();
            foreach (users u in righe)
            {
                lista.Add(ConvertToUser(u));
            }
            return lista;
        }

        /// <summary>
        /// Same tipo_utente coding as AdoUserDao: X administrator, C user, T technician,
        /// S secretary; the empty string for the other roles.
        /// </summary>
        private static string TipoUtenteToString(TipoUtente role)
        {
            switch (role)
            {
                case TipoUtente.Admin:
                    return "X";
                case TipoUtente.User:
                    return "C";
                case TipoUtente.Technical:
                    return "T";
                case TipoUtente.Secretary:
                    return "S";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// users row -> User, with the same rules as AdoUserDao (nome = cognome + " " + nome,
        /// "C" and "I" are both users, guest flag read for technicians).
        /// </summary>
        private User ConvertToUser(users u)
        {
            User user = new User();
            user.IdMw = new IdMwUser(u.userid);
            user.Username = u.nomepass;
            user.Password = u.parola;
            switch (u.tipo_utente)
            {
                case "X":
                    user.Tipo = TipoUtente.Admin;
                    break;
                case "C":
                case "I":
                    user.Tipo = TipoUtente.User;
                    break;
                case "T":
                    user.Tipo = TipoUtente.Technical;
                    user.SonoOspite = "S".Equals(u.sono_ospite);
                    break;
                case "S":
                    user.Tipo = TipoUtente.Secretary;
                    break;
                default:
                    break;
            }
            user.Nome = (u.cognomeuser ?? string.Empty) + (u.nomeuser == null ? string.Empty : " " + u.nomeuser);
            user.CodiceFiscale = u.ut_cf ?? string.Empty;
            user.CodiceRegionale = u.codice_regionale;
            user.CodiceAsl = u.ut_usl;
            return user;
        }
    }
}
