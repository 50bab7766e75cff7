// STAND-IN for the host program (Millewin), which is not part of this project. The host hands the
// back end an IMillewin (Globals.Millewin, the dataManager of the MilleMessage form); this plain
// stand-in answers from the local PostgreSQL database: the logged-in user and the user list from
// users, options from user_opzioni, selects run as given. It does only what the form and the DAO
// helpers (DaoTools) call; the other members of the contract say so and throw.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Beans;
using Npgsql;
using Utility;

namespace Elvetia.Millewin.Host
{
    /// <summary>
    /// Host stand-in: the logged-in user is the one with the given userid; every option type is
    /// an option of the logged-in user (user_opzioni.userid, opzione, valore).
    /// </summary>
    public class HostMillewin : IMillewin
    {
        private readonly DBConnectionParams _db;
        private readonly string _userid;

        /// <summary>
        /// Requests to open a host window (AddMessaggioAzioneVisualModal): the
        /// stand-in has no windows and records them here.
        /// </summary>
        public List<string> Richieste { get; } = new List<string>();

        /// <summary>
        /// True after Disconnetti.
        /// </summary>
        public bool Disconnesso { get; private set; }

        public HostMillewin(DBConnectionParams db, string userid)
        {
            _db = db;
            _userid = userid;
        }

        /// <summary>
        /// The logged-in user, read again from users; null if the userid is not there.
        /// </summary>
        public IUser User => Utenti("where userid = @p", _userid).FirstOrDefault();

        public string GetOpzione(TipoOpzione tipo, string nome)
        {
            return Opzione(_userid, nome);
        }

        public void SetOpzione(TipoOpzione tipo, string nome, string valore)
        {
            using (var c = Apri())
            using (var cmd = new NpgsqlCommand("insert into user_opzioni (userid, opzione, valore, data_upd, time_last) values (@u, @n, @v, now(), now()) " +
                                               "on conflict (userid, opzione) do update set valore = excluded.valore, data_upd = now(), time_last = now()", c))
            {
                cmd.Parameters.AddWithValue("u", _userid);
                cmd.Parameters.AddWithValue("n", nome);
                cmd.Parameters.AddWithValue("v", (object)valore ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One string per row: the fields in quotes, separated by ';'.
        /// </summary>
        public List<string> ExecuteSelect(string sql)
        {
            return Righe(sql, r => string.Join(";", Enumerable.Range(0, r.FieldCount).Select(i => "\"" + (r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))) + "\"")));
        }

        public List<User> GetListaUtenti()
        {
            return Utenti("", null);
        }

        public void Disconnetti()
        {
            Disconnesso = true;
        }

        public void AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente)
        {
            lock (Richieste) Richieste.Add(messaggioOAzione + "|" + idPerMittente + "|" + subIdPerMittente);
        }

        /// <summary>
        /// The option of the user with that tax code (users.ut_cf); null if there is none.
        /// </summary>
        public string GetOpzionePerAssociante(string codiceFiscale, string nome) =>
            Opzione(Righe("select userid from users where ut_cf = @c", r => r.GetString(0), ("c", codiceFiscale)).FirstOrDefault(), nome);

        /// <summary>
        /// The professional from users; null if the userid is not there.
        /// </summary>
        public User GetProfessionista(IdMwUser idMw) => Utenti("where userid = @p", idMw?.IdStr).FirstOrDefault();

        public string LeggiAttributo(string nomeAttributo) => throw Assente();

        public void SelectSingleLight(IdMwPatient idMw) => throw Assente();

        public string GeneraPublImpegnativaString(string idAssistitoMw, string idImpegnativaMw) => throw Assente();

        private static Exception Assente() => new NotSupportedException("HostMillewin (stand-in dell'ospite) fa solo ciò che chiamano la maschera MilleMessage e DaoTools");

        /// <summary>
        /// Users from users with the host's tipo_utente coding (T holder, S substitute,
        /// C associate); the region is the database's (elenco_tabelle 'opzioni\regione').
        /// </summary>
        private List<User> Utenti(string where, string p)
        {
            string regione = Righe("select chiave1 from elenco_tabelle where tabella = 'opzioni\\regione'", r => r.IsDBNull(0) ? null : r.GetString(0)).FirstOrDefault();
            return Righe("select userid, nomepass, nomeuser, cognomeuser, ut_cf, codice_regionale, ut_usl, tipo_utente from users " + where + " order by userid",
                r => new User
                {
                    IdMw = new IdMwUser(r.GetString(0)),
                    Username = Testo(r, 1),
                    Nome = Testo(r, 2),
                    Cognome = Testo(r, 3),
                    CodiceFiscale = Testo(r, 4),
                    CodiceRegionale = Testo(r, 5),
                    CodiceAsl = Testo(r, 6),
                    CodiceRegione = regione,
                    Tipo = Testo(r, 7) == "T" ? TipoUtente.Titolare : Testo(r, 7) == "S" ? TipoUtente.Sostituto : Testo(r, 7) == "C" ? TipoUtente.Collaboratore : TipoUtente.Undefined,
                }, ("p", p));
        }

        /// <summary>
        /// The option name, case-insensitive: the database keeps it in lower case
        /// ("opzioni\proxydisabled"), callers write it either way ("OPZIONI\proxydisabled").
        /// </summary>
        private string Opzione(string userid, string nome) =>
            Righe("select valore from user_opzioni where userid = @u and lower(opzione) = lower(@n)", r => r.IsDBNull(0) ? null : r.GetString(0),
                ("u", userid), ("n", nome)).FirstOrDefault();

        private static string Testo(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

        private NpgsqlConnection Apri()
        {
            var c = new NpgsqlConnection(_db.ConnectionString());
            c.Open();
            return c;
        }

        private List<T> Righe<T>(string sql, Func<NpgsqlDataReader, T> riga, params (string nome, string valore)[] parametri)
        {
            var res = new List<T>();
            using (var c = Apri())
            using (var cmd = new NpgsqlCommand(sql, c))
            {
                foreach (var p in parametri.Where(p => sql.Contains("@" + p.nome)))
                    cmd.Parameters.AddWithValue(p.nome, (object)p.valore ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) res.Add(riga(r));
            }
            return res;
        }
    }
}
