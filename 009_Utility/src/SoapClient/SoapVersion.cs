namespace Utility.SoapClient
{
    /// <summary>
    /// Versione SOAP della chiamata: 1.1 (text/xml con intestazione SOAPAction) o 1.2
    /// (application/soap+xml con action nel Content-Type).
    /// </summary>
    public enum SoapVersion
    {
        SOAP11,
        SOAP12
    }

    /// <summary>
    /// Versione SAML dell'asserzione richiesta.
    /// </summary>
    public enum SAMLVersion
    {
        SAML20
    }
}
