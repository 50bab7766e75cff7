using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Credentials of an external service read (and decrypted) from the user options, with the dates
    /// of the last password and pin renewal and the proxy to use.
    /// </summary>
    public class Credenziali : ICredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
        public DateTime DataUltimoRinnovoPassword { get; set; }
        public DateTime DataUltimoRinnovoPincode { get; set; }
        public bool ProxyEnabled { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        /// <summary>
        /// The credentials to pass to the electronic prescription services for the owner of the
        /// submission. When the source has no user name, the owner's tax code is used,
        /// by which the regional services identify the doctor.
        /// </summary>
        public Credentials GetCredenzialiDemat(string codiceFonteCredenziali, string codiceFiscaleIntestatario)
        {
            return new Credentials
            {
                Username = string.IsNullOrEmpty(Username) ? codiceFiscaleIntestatario : Username,
                Password = Password,
                Pincode = Pincode,
                ProxyEnabled = ProxyEnabled,
                ProxyServer = ProxyServer,
                ProxyUsername = ProxyUsername,
                ProxyPassword = ProxyPassword
            };
        }
    }
}
