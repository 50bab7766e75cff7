using System;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans.Beans;

namespace Beans.Abstract
{
    /// <summary>
    /// Base comune degli identificativi Millewin. Il valore è tenuto nella forma testuale del
    /// database (IdStr); IdEsa è la sua codifica esadecimale, due cifre per carattere, fatta con
    /// GenericExtensionMethods.StringToHex, la stessa conversione che le code usano per
    /// confrontare i patient_id (ConvertToHexIfNeeded).
    /// L'uguaglianza è per IdStr, così IdMwPatient e IdMwGeneric costruiti sullo stesso codice
    /// cadono sulla stessa chiave nei dizionari degli adapter.
    /// </summary>
    public abstract class AbstractIdMw : IIdMw
    {
        private readonly string idStr;

        protected AbstractIdMw(string idStr)
        {
            this.idStr = idStr;
        }

        public string IdStr
        {
            get { return idStr; }
        }

        public string IdEsa
        {
            get { return GenericExtensionMethods.StringToHex(idStr); }
        }

        /// <summary>
        /// Riporta alla forma testuale un id che può arrivare in chiaro (lunghezza idLength) o in
        /// esadecimale (lunghezza doppia, solo cifre esadecimali). Ogni altro valore, null
        /// compreso, è rifiutato con ArgumentException: i chiamanti ripiegano su IdMwGeneric.
        /// </summary>
        protected static string Normalize(string id, int idLength, string nomeTipo)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id", nomeTipo + ": identificativo nullo");
            }
            if (id.Length == idLength)
            {
                return id;
            }
            if (id.Length == idLength * 2 && IsHex(id))
            {
                return GenericExtensionMethods.HexToString(id);
            }
            throw new ArgumentException(string.Format("{0}: identificativo '{1}' di lunghezza {2}, attesa {3} (o {4} in esadecimale)",
                nomeTipo, id, id.Length, idLength, idLength * 2), "id");
        }

        protected static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                bool cifra = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
                if (!cifra)
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            IIdMw altro = obj as IIdMw;
            return altro != null && string.Equals(idStr, altro.IdStr, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return idStr == null ? 0 : idStr.GetHashCode();
        }

        public override string ToString()
        {
            return idStr;
        }
    }
}

namespace Beans
{
    /// <summary>
    /// Id di un utente Millewin (users.userid, figure.fi_medi/ut_code): 7 caratteri, oppure 14
    /// cifre esadecimali. Un valore di altra lunghezza fa fallire il costruttore.
    /// </summary>
    public class IdMwUser : Abstract.AbstractIdMw
    {
        public const int IdLength = 7;

        public IdMwUser(string id)
            : base(Normalize(id, IdLength, "IdMwUser"))
        {
        }

        /// <summary>
        /// Come il costruttore, ma null o stringa vuota danno null invece di un'eccezione.
        /// </summary>
        public static IdMwUser GetIdMw(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return new IdMwUser(id);
        }
    }

    /// <summary>
    /// Id di un paziente (pazienti.codice): 22 caratteri, oppure 44 cifre esadecimali. Un valore
    /// di altra lunghezza fa fallire il costruttore.
    /// </summary>
    public class IdMwPatient : Abstract.AbstractIdMw
    {
        public const int IdLength = 22;

        public IdMwPatient(string id)
            : base(Normalize(id, IdLength, "IdMwPatient"))
        {
        }
    }

    /// <summary>
    /// Id di lunghezza qualunque, tenuto così com'è: serve dove un codice non ha la forma di un
    /// utente o di un paziente. Solo null è rifiutato.
    /// </summary>
    public class IdMwGeneric : Abstract.AbstractIdMw
    {
        public IdMwGeneric(string id)
            : base(CheckNotNull(id))
        {
        }

        private static string CheckNotNull(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id", "IdMwGeneric: identificativo nullo");
            }
            return id;
        }
    }
}
