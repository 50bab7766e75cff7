using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Symmetric encryption of texts with AES-256 (CBC, PKCS7). The key is derived from the
    /// passphrase with PBKDF2 (Rfc2898, 10000 iterations) over a random salt; the result, in base64,
    /// holds salt (16 bytes), IV (16 bytes) and ciphertext in that order, so each encryption of the
    /// same text differs and decryption needs only the passphrase.
    /// </summary>
    public static class Crypto
    {
        private const int SALT_SIZE = 16;
        private const int IV_SIZE = 16;
        private const int KEY_SIZE = 32;
        private const int ITERATIONS = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            if (plainText == null)
                return null;

            byte[] salt = new byte[SALT_SIZE];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKey(passPhrase, salt);
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// The reverse of Encrypt. If the text is not a valid ciphertext for that passphrase, throws
        /// the exception with throwOnError, otherwise returns null.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase, bool throwOnError = true)
        {
            try
            {
                if (cipherText == null)
                    return null;

                byte[] all = Convert.FromBase64String(cipherText);
                if (all.Length < SALT_SIZE + IV_SIZE + 16)
                    throw new CryptographicException("Testo cifrato troppo corto");

                byte[] salt = new byte[SALT_SIZE];
                byte[] iv = new byte[IV_SIZE];
                Buffer.BlockCopy(all, 0, salt, 0, SALT_SIZE);
                Buffer.BlockCopy(all, SALT_SIZE, iv, 0, IV_SIZE);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = DeriveKey(passPhrase, salt);
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(all, SALT_SIZE + IV_SIZE, all.Length - SALT_SIZE - IV_SIZE);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Encrypts a text (e.g. a log line with personal data) with the organization's key.
        /// </summary>
        public static string EncryptText(string plainText)
        {
            return Encrypt(plainText, OID_Organization.ROOT.GetOid());
        }

        private static byte[] DeriveKey(string passPhrase, byte[] salt)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(passPhrase ?? string.Empty, salt, ITERATIONS))
            {
                return pbkdf2.GetBytes(KEY_SIZE);
            }
        }
    }
}
