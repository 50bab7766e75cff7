namespace Utility.SoapClient
{
    /// <summary>
    /// Data of the SAML assertion request (AuthnRequest): issuer, subject, patient,
    /// context, application, token audience, OTP and validity in minutes.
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
