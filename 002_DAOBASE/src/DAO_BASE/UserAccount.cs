/*
 * Holds five account strings that are fixed at construction, with value equality over all of them,
 * Password included.
 */
using System;

namespace DAO_BASE
{
    public class UserAccount
    {
        public string FirstName { get; }
        public string FiscalCode { get; }
        public string LastName { get; }
        public string Password { get; }
        public string Username { get; }

        public UserAccount(string firstName, string fiscalCode, string lastName, string password, string username)
        {
            FirstName = firstName;
            FiscalCode = fiscalCode;
            LastName = lastName;
            Password = password;
            Username = username;
        }

        /// <summary>
        /// String == compares ordinally and case-sensitively, and two null fields count as equal.
        /// The as cast also accepts a derived instance, which is compared on the same five fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserAccount other = obj as UserAccount;

            return (other != null &&
                FirstName == other.FirstName &&
                FiscalCode == other.FiscalCode &&
                LastName == other.LastName &&
                Password == other.Password &&
                Username == other.Username);
        }

        /// <summary>
        /// The hash combines the same five fields that Equals compares, so equal accounts always
        /// hash alike. HashCode.Combine is seeded per process, so hash values differ between runs
        /// and must not be persisted.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(FirstName, FiscalCode, LastName, Password, Username);
        }
    }
}
