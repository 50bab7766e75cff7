using System.Security.Cryptography.X509Certificates;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Certificates by name, at country or ASL level, and from the store by serial number.
    /// </summary>
    public interface ICertificateManager
    {
        X509Certificate2 getResourceForNation(string keyName);

        X509Certificate2 getResourceForAsl(string keyName, string region, string asl);

        X509Certificate2 getResourceFromStore(string SerialNumber, bool Cert_store_location_for_local_debug = false);

        X509Certificate2 getResourceFromStore(string SerialNumber);
    }
}
