/*
 * Carries the values read to request a SAML assertion as plain settable properties with no logic
 * of their own: endpoints, certificates for encrypting the password, application and
 * authentication settings, and a group of test values.
 */
using System.Security.Cryptography.X509Certificates;

namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Configuration values (mw_gate\&lt;progetto&gt; at country, region, ASL level) read to
    /// request a SAML assertion.
    /// </summary>
    public class RegValuesForGetSamlAssertion
    {
        public string Url { get; set; }
        public string SecurityUrl { get; set; }
        public string SecurityUrl_2 { get; set; }
        /// <summary>
        /// Both certificate properties stay null until assigned; nothing in this class loads them.
        /// </summary>
        public X509Certificate2 CertificateToEncryptPassword { get; set; }
        public X509Certificate2 CertificateToEncryptPassword_2 { get; set; }
        public string ApplicationId { get; set; }
        public string UserClientAuthentication { get; set; }
        public bool UseSAMLAuth { get; set; }
        public string SPNameQualifier { get; set; }
        /// <summary>
        /// An int, so it stays 0 unless a value is assigned.
        /// </summary>
        public int AuthenticationValidMinutes { get; set; }
        public bool Cert_store_location_for_local_debug { get; set; }
        public bool UseTestValues { get; set; }
        public string TestIssuer { get; set; }
        public string TestPatientId { get; set; }
        public string TestSubject { get; set; }
        public string TestAudienceRestriction { get; set; }
        public string RequestContext { get; set; }
    }
}
