using System;
using Elvetia.Millewin.Contract;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using log4net;

namespace DAO_BASE
{
    /// <summary>
    /// Certificate manager from file.
    /// </summary>
    internal class FileCertificateManager : ICertificateManager
    {
        /// <summary>
        /// Get certificate from the application directory (region is ignored).
        /// </summary>
        /// <param name="keyName">File name.</param>
        /// <param name="region">Region name.</param>
        /// <returns>X509Certificate2 retrieved from file or null.</returns>
        public X509Certificate2 getResourceForRegion(string keyName, string region)
        {
            return getResourceForAsl(keyName, region, null);
        }

        /// <summary>
        /// Get certificate from the application directory (region is ignored).
        /// </summary>
        /// <param name="keyName">File name.</param>
        /// <param name="password">Certificate password.</param>
        /// <param name="region">Region name.</param>
        /// <returns>X509Certificate2 retrieved from file or null.</returns>
        public X509Certificate2 getResourceForRegion(string keyName, string password, string region)
        {
            return getResourceForAsl(keyName, password, region, null);
        }

        /// <summary>
        /// Get certificate from the application directory.
        /// </summary>
        /// <param name="keyName">File name.</param>
        /// <returns>X509Certificate2 retrieved from file or null.</returns>
        public X509Certificate2 getResourceForNation(string keyName)
        {
            return getResourceForAsl(keyName, null, null);
        }

        /// <summary>
        /// Get certificate from the application directory.
        /// </summary>
        /// <param name="keyName">File name.</param>
        /// <param name="password">Certificate password.</param>
        /// <returns>X509Certificate2 retrieved from file or null.</returns>
        public X509Certificate2 getResourceForNation(string keyName, string password)
        {
            return getResourceForAsl(keyName, password, null, null);
        }

        /// <summary>
        /// Loads the certificate file {keyName} from the application directory; region and asl are ignored.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="region"></param>
        /// <param name="asl"></param>
        /// <returns></returns>
        public X509Certificate2 getResourceForAsl(string keyName, string region, string asl)
        {
            // Relative names resolve against the application folder. A rooted keyName replaces
            // that folder, because Path.Combine keeps the rooted part.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, keyName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                logger.Warn("File not found " + path);
                return null;
            }

            return new X509Certificate2(path);
        }
        /// <summary>
        /// Loads the password-protected certificate file {keyName} from the application directory; region and asl are ignored.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="password"></param>
        /// <param name="region"></param>
        /// <param name="asl"></param>
        /// <returns></returns>
        public X509Certificate2 getResourceForAsl(string keyName, string password, string region, string asl)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, keyName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                logger.Warn("File not found " + path);
                return null;
            }

            // The key goes into the current user's store and is removed when the certificate is disposed,
            // and it can be exported.
            X509Certificate2 cert = new X509Certificate2(path, password,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

            return cert;
        }

        /// <summary>
        /// No-op. It always reports success and stores nothing.
        /// </summary>
        public bool remove(string keyName, string region, string asl)
        {
            return true;
        }

        public bool add(string keyName, string region, string asl, X509Certificate2 value, bool replace = false)
        {
            return true;
        }

        /// <summary>
        /// Gets a certificate from the certificate store of the current user account 
        /// by the certificate serial number.
        /// </summary>
        /// <param name="SerialNumber">The certificate serial number.</param>
        /// <returns>The certificate, if it exists; otherwise, null</returns>
        public X509Certificate2 getResourceFromStore(string SerialNumber, bool Cert_store_location_for_local_debug = false)
        {
            // The local-debug flag is ignored, and the search always uses CurrentUser\My.
            return getResourceFromStore(SerialNumber);
        }


        /// <summary>
        /// Gets a certificate from the certificate store of the current user account 
        /// by the certificate serial number.
        /// </summary>
        /// <param name="SerialNumber">The certificate serial number.</param>
        /// <returns>The certificate, if it exists; otherwise, null</returns>
        public X509Certificate2 getResourceFromStore(string SerialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Returns the first match only, and validity is not checked because validOnly is
            // false.
            X509Certificate2Collection certs = store.Certificates.Find(
                                      X509FindType.FindBySerialNumber, SerialNumber, false);
            X509Certificate2 retval = null;
            if (certs.Count > 0)
            {
                X509Certificate2Enumerator enumerator = certs.GetEnumerator();
                enumerator.MoveNext();
                retval = enumerator.Current;
                logger.Info("Found " + retval.SerialNumber + " " + retval.FriendlyName);
            }
            else
            {
                logger.Warn("Not Found " + SerialNumber);
            }
            store.Close();
            return retval;
        }

        private static ILog logger = LogManager.GetLogger(typeof(FileCertificateManager));
    }
}
