using System;
using System.Security.Cryptography.X509Certificates;

namespace DAO.Millewin
{
    /// <summary>
    /// Use of the certificate requested from the user.
    /// </summary>
    public enum enTipoCertificato
    {
        /// <summary>
        /// Authentication certificate (CNS) for the health expenditure services.
        /// </summary>
        PerAutenticazioneSpesaSanitaria
    }

    /// <summary>
    /// Picks a personal certificate from the user's store through the Windows dialog.
    /// </summary>
    public static class CertificateManager
    {
        /// <summary>
        /// Shows the "Certificati" dialog with the user's certificates (CurrentUser\My) that are valid
        /// today, have a private key and suit the requested use, and returns the chosen one; null if
        /// no certificate fits or the user cancels.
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
