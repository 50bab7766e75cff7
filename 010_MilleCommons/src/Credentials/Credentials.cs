namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Credentials (user, password, pin) of a service, with the proxy to use.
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
