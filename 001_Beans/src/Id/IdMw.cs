using System;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans.Beans;

namespace Beans.Abstract
{
    /// <summary>
    /// Common base of Millewin identifiers. The value is kept in the database's text form
    /// (IdStr); IdEsa is its hexadecimal encoding, two digits per character, made with
    /// GenericExtensionMethods.StringToHex, the same conversion the queues use to
    /// compare patient_id values (ConvertToHexIfNeeded).
    /// Equality is by IdStr, so IdMwPatient and IdMwGeneric built on the same code
    /// map to the same key in the adapters' dictionaries.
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
        /// Brings back to text form an id that may arrive in plain text (length idLength) or in
        /// hexadecimal (double length, hex digits only). Any other value, null
        /// included, is rejected with ArgumentException: callers fall back on IdMwGeneric.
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
    /// Id of a Millewin user (users.userid, figure.fi_medi/ut_code): 7 characters, or 14
    /// hexadecimal digits. A value of any other length makes the constructor fail.
    /// </summary>
    public class IdMwUser : Abstract.AbstractIdMw
    {
        public const int IdLength = 7;

        public IdMwUser(string id)
            : base(Normalize(id, IdLength, "IdMwUser"))
        {
        }

        /// <summary>
        /// Like the constructor, but null or an empty string give null instead of an exception.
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
    /// Id of a patient (pazienti.codice): 22 characters, or 44 hexadecimal digits. A value
    /// of any other length makes the constructor fail.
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
    /// Id of any length, kept as it is: used where a code does not have the form of a
    /// user or patient. Only null is rejected.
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
