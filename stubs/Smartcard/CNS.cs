// STAND-IN for the CNS smart card (Carta Nazionale dei Servizi) device, which is not on these
// machines. It stands where the product's smart-card library (Elvetia.Security.SmartcardLibrary)
// would be: with no card there is no card certificate to hand back.
using System.Security.Cryptography.X509Certificates;

namespace Elvetia.Security.SmartcardLibrary
{
    /// <summary>
    /// Stand-in della CNS: senza carta inserita non c'è alcun certificato da impostare.
    /// </summary>
    public static class CNS
    {
        /// <summary>
        /// Con la carta, imposterebbe il certificato di autenticazione della CNS del codice fiscale
        /// indicato; qui nessuna carta è inserita, quindi restituisce null e il PIN non cambia.
        /// </summary>
        public static X509Certificate2 ImpostaCertificatoSogei(string codiceFiscale, ref string disambiguationPin)
        {
            return null;
        }
    }
}
