using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Credenziali di un servizio esterno lette (e decifrate) dalle opzioni utente, con le date
    /// dell'ultimo rinnovo di password e pin e il proxy da usare.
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
        /// Le credenziali da passare ai servizi della ricetta dematerializzata per l'intestatario
        /// dell'invio. Quando la fonte non ha un nome utente si usa il codice fiscale
        /// dell'intestatario, con cui i servizi regionali identificano il medico.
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
