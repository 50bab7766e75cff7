/*
 * Supplies a PIN to a certificate's RSA private key through native CryptoAPI calls. Both methods
 * cast the private key to RSACryptoServiceProvider, open its key container with the silent flag,
 * and set the key-exchange PIN on the resulting provider handle. The extension method also
 * attaches that handle to the certificate context. Any failure, including a null certificate, is
 * rethrown as PinException wrapping the cause.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Utility.SoapClient
{
    public static class X509Certificate2Extension
    {
        /// <summary>
        /// Performs only the acquire and set-PIN steps, so the PIN is held by a provider handle
        /// that stays local to this call and is never bound to the certificate.
        /// </summary>
        public static void SetPinForPrivateKey2(X509Certificate2 certificate, string pin)
        {
            try
            {
                if (certificate == null)
                    throw new ArgumentNullException("certificate");

                // The cast throws InvalidCastException for keys not backed by an RSA CSP. A
                // certificate with no private key yields null, which fails when its container info
                // is read below. Both cases end up as PinException.
                System.Security.Cryptography.RSACryptoServiceProvider rSACryptoServiceProvider = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey;

                IntPtr providerHandle = IntPtr.Zero;
                // The PIN is encoded as ASCII, so any non-ASCII character becomes '?'. A null pin
                // throws here.
                byte[] passBytes = System.Text.Encoding.ASCII.GetBytes(pin);

                // Acquisisco il CSP e setto il pin
                if (!SafeNativeMethods.CryptAcquireContext(ref providerHandle, rSACryptoServiceProvider.CspKeyContainerInfo.KeyContainerName,
                    rSACryptoServiceProvider.CspKeyContainerInfo.ProviderName, rSACryptoServiceProvider.CspKeyContainerInfo.ProviderType,
                    SafeNativeMethods.CryptContextFlags.Silent))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // GetLastWin32Error is read immediately after each failing call so the
                // Win32Exception carries that call's error code.
                if (!SafeNativeMethods.CryptSetProvParam(providerHandle, SafeNativeMethods.CryptParameter.KeyExchangePin, passBytes, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

            }
            catch (Exception ex)
            {
                // Whatever went wrong, callers see this single exception type; the inner exception
                // keeps the real cause.
                throw new PinException("Pin Errato!", ex);
            }

        }


        /// <summary>
        /// Same steps as SetPinForPrivateKey2, followed by binding the PIN-bearing provider handle
        /// to the certificate.
        /// </summary>
        public static void SetPinForPrivateKey(this X509Certificate2 certificate, string pin)
        {
            try
            {
                if (certificate == null)
                    throw new ArgumentNullException("certificate");

                System.Security.Cryptography.RSACryptoServiceProvider rSACryptoServiceProvider = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey;

                IntPtr providerHandle = IntPtr.Zero;
                byte[] passBytes = System.Text.Encoding.ASCII.GetBytes(pin);

                // Acquisisco il CSP e setto il pin
                if (!SafeNativeMethods.CryptAcquireContext(ref providerHandle, rSACryptoServiceProvider.CspKeyContainerInfo.KeyContainerName,
                    rSACryptoServiceProvider.CspKeyContainerInfo.ProviderName, rSACryptoServiceProvider.CspKeyContainerInfo.ProviderType,
                    SafeNativeMethods.CryptContextFlags.Silent))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                if (!SafeNativeMethods.CryptSetProvParam(providerHandle, SafeNativeMethods.CryptParameter.KeyExchangePin, passBytes, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Storing the provider handle as a property of the certificate context lets later
                // uses of this certificate's key go through the handle that already has the PIN
                // set.
                if (!SafeNativeMethods.CertSetCertificateContextProperty(certificate.Handle, SafeNativeMethods.CertificateProperty.CryptoProviderHandle, 0x00000000, providerHandle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                throw new PinException("Pin Errato!", ex);
            }
        }
    }

}
