namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Credentials of a service, with the proxy, if any, to go through to reach it.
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
