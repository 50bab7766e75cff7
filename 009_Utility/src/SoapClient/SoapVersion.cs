namespace Utility.SoapClient
{
    /// <summary>
    /// SOAP version of the call: 1.1 (text/xml with the SOAPAction header) or 1.2
    /// (application/soap+xml with the action in the Content-Type).
    /// </summary>
    public enum SoapVersion
    {
        SOAP11,
        SOAP12
    }

    /// <summary>
    /// SAML version of the requested assertion.
    /// </summary>
    public enum SAMLVersion
    {
        SAML20
    }
}
