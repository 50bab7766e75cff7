// STAND-IN for the CNS smart card (Carta Nazionale dei Servizi) device, which is not on these
// machines. It stands where the product's smart-card library (Elvetia.Security.SmartcardLibrary)
// would be: with no card there is no card certificate to hand back.
using System.Security.Cryptography.X509Certificates;

namespace Elvetia.Security.SmartcardLibrary
{
    /// <summary>
    /// CNS stand-in: with no card inserted there is no certificate to set.
    /// </summary>
    public static class CNS
    {
        /// <summary>
        /// With a card, it would set the CNS authentication certificate of the given tax
        /// code; here no card is inserted, so it returns null and the PIN does not change.
        /// </summary>
        public static X509Certificate2 ImpostaCertificatoSogei(string codiceFiscale, ref string disambiguationPin)
        {
            return null;
        }
    }
}
