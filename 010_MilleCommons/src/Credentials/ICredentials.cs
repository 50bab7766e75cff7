namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Credenziali di un servizio con l'eventuale proxy da attraversare per raggiungerlo.
    /// </summary>
    public interface ICredentials
    {
        string Username { get; }
        string Password { get; }
        bool ProxyEnabled { get; }
        string ProxyServer { get; }
        string ProxyUsername { get; }
        string ProxyPassword { get; }
    }
}
