using System.Security.Cryptography.X509Certificates;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Certificati per nome, a livello di nazione o di ASL, e dallo store per numero di serie.
    /// </summary>
    public interface ICertificateManager
    {
        X509Certificate2 getResourceForNation(string keyName);

        X509Certificate2 getResourceForAsl(string keyName, string region, string asl);

        X509Certificate2 getResourceFromStore(string SerialNumber, bool Cert_store_location_for_local_debug = false);

        X509Certificate2 getResourceFromStore(string SerialNumber);
    }
}
