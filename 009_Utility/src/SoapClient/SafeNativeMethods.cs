using System;
using System.Runtime.InteropServices;

namespace Utility.SoapClient
{
    /// <summary>
    /// CryptoAPI functions (advapi32, crypt32) to set the PIN of a private key on a card
    /// and bind the provider to the certificate. Windows only.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// dwFlags of CryptAcquireContext.
        /// </summary>
        [Flags]
        internal enum CryptContextFlags : uint
        {
            Silent = 0x00000040           // CRYPT_SILENT
        }

        /// <summary>
        /// dwParam of CryptSetProvParam.
        /// </summary>
        internal enum CryptParameter : uint
        {
            KeyExchangePin = 32           // PP_KEYEXCHANGE_PIN
        }

        /// <summary>
        /// dwPropId of CertSetCertificateContextProperty.
        /// </summary>
        internal enum CertificateProperty : uint
        {
            CryptoProviderHandle = 1      // CERT_KEY_PROV_HANDLE_PROP_ID
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptAcquireContextW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, CryptContextFlags dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptSetProvParam(IntPtr hProv, CryptParameter dwParam, [In] byte[] pbData, uint dwFlags);

        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, CertificateProperty dwPropId, uint dwFlags, IntPtr pvData);
    }
}
