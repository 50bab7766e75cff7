using System;
using System.Security.Cryptography.X509Certificates;

namespace DAO.Millewin
{
    /// <summary>
    /// Uso del certificato richiesto all'utente.
    /// </summary>
    public enum enTipoCertificato
    {
        /// <summary>
        /// Certificato di autenticazione (CNS) per i servizi della spesa sanitaria.
        /// </summary>
        PerAutenticazioneSpesaSanitaria
    }

    /// <summary>
    /// Scelta di un certificato personale dallo store dell'utente tramite la finestra di Windows.
    /// </summary>
    public static class CertificateManager
    {
        /// <summary>
        /// Mostra la finestra "Certificati" con i certificati dell'utente (CurrentUser\My) validi
        /// oggi, con chiave privata e adatti all'uso richiesto, e restituisce quello scelto; null se
        /// nessun certificato è adatto o se l'utente annulla.
        /// </summary>
        public static X509Certificate2 GetCertificateWithGui(enTipoCertificato tipoCertificato)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                X509Certificate2Collection validi = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                X509KeyUsageFlags uso = X509KeyUsageFlags.DigitalSignature;
                string titolo = "Certificati";
                string messaggio = "Seleziona il certificato di autenticazione";
                switch (tipoCertificato)
                {
                    case enTipoCertificato.PerAutenticazioneSpesaSanitaria:
                        uso = X509KeyUsageFlags.DigitalSignature;
                        messaggio = "Seleziona il certificato di autenticazione per i servizi della spesa sanitaria";
                        break;
                }

                X509Certificate2Collection candidati = new X509Certificate2Collection();
                foreach (X509Certificate2 cert in validi.Find(X509FindType.FindByKeyUsage, uso, false))
                {
                    if (cert.HasPrivateKey)
                        candidati.Add(cert);
                }
                if (candidati.Count == 0)
                    return null;

                X509Certificate2Collection scelti = X509Certificate2UI.SelectFromCollection(candidati, titolo, messaggio, X509SelectionFlag.SingleSelection);
                return scelti.Count > 0 ? scelti[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
