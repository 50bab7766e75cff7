// STAND-IN helper for the local replacements of remote servers (SMTP with STARTTLS, SAML sign-in):
// it makes a self-signed RSA certificate with its private key, since these machines have no
// certificate of those servers. Mono has no CertificateRequest, so the certificate is encoded here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BackEnd.Stubs
{
    /// <summary>
    /// Self-signed X.509 v3 certificate (RSA 2048, SHA-256) with private key, valid from yesterday to tomorrow.
    /// </summary>
    public static class SelfSignedCertificate
    {
        public static X509Certificate2 Create(string commonName) => Create(commonName, out RSA key);

        /// <summary>Like Create, and also returns the private key.</summary>
        public static X509Certificate2 Create(string commonName, out RSA key)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            key = rsa;
            RSAParameters p = rsa.ExportParameters(false);
            byte[] sha256WithRsa = Seq(Oid(0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B), new byte[] { 5, 0 });
            byte[] name = Seq(Tlv(0x31, Seq(Oid(0x55, 4, 3), Tlv(0x0C, Encoding.UTF8.GetBytes(commonName)))));
            byte[] publicKey = Seq(Seq(Oid(0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01), new byte[] { 5, 0 }),
                Tlv(3, new byte[] { 0 }, Seq(Int(p.Modulus), Int(p.Exponent))));
            byte[] serial = Int(Enumerable.Reverse(BitConverter.GetBytes(DateTime.UtcNow.Ticks)).ToArray());
            byte[] tbs = Seq(Tlv(0xA0, Int(new byte[] { 2 })), serial, sha256WithRsa, name,
                Seq(Time(DateTime.UtcNow.AddDays(-1)), Time(DateTime.UtcNow.AddDays(1))), name, publicKey);
            byte[] signature = rsa.SignData(tbs, CryptoConfig.MapNameToOID("SHA256"));
            X509Certificate2 cert = new X509Certificate2(Seq(tbs, sha256WithRsa, Tlv(3, new byte[] { 0 }, signature)));
            return cert.CopyWithPrivateKey(rsa);
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(b => b).ToArray();
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(tag);
            if (body.Length < 128)
                ms.WriteByte((byte)body.Length);
            else
            {
                List<byte> len = new List<byte>();
                for (int n = body.Length; n > 0; n >>= 8) len.Insert(0, (byte)n);
                ms.WriteByte((byte)(0x80 | len.Count));
                ms.Write(len.ToArray(), 0, len.Count);
            }
            ms.Write(body, 0, body.Length);
            return ms.ToArray();
        }

        private static byte[] Seq(params byte[][] parts) => Tlv(0x30, parts);
        private static byte[] Oid(params byte[] encoded) => Tlv(6, encoded);
        private static byte[] Int(byte[] value) => Tlv(2, (value[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(value).ToArray() : value);
        private static byte[] Time(DateTime utc) => Tlv(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss") + "Z"));
    }
}
