namespace Utility.SoapClient
{
    /// <summary>
    /// Dati della richiesta di asserzione SAML (AuthnRequest): emittente, soggetto, paziente,
    /// contesto, applicazione, destinatario del token, OTP e durata di validità in minuti.
    /// </summary>
    public class AuthenticationData
    {
        public string Nonce { get; set; }
        public string RequestContext { get; set; }
        public string SPProvidedID { get; set; }
        public string SPNameQualifier { get; set; }
        public string Issuer { get; set; }
        public string Subject { get; set; }
        public string PatientId { get; set; }
        public string ApplicationId { get; set; }
        public string UserClientAuthentication { get; set; }
        public string AudienceRestriction { get; set; }
        public string codOTP { get; set; }
        public int ValidMinutes { get; set; }
    }
}
