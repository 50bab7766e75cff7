namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Credenziali (utente, password, pin) di un servizio, con il proxy da usare.
    /// </summary>
    public class Credentials : ICredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
        public bool ProxyEnabled { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
