/*
 * Collects the endpoint addresses, SOAP versions and millisecond timeouts for a web service call.
 * It also holds an optional security token whose presence turns security on.
 */
using System;
using System.Security.Cryptography.X509Certificates;


namespace Utility.SoapClient
{
    public class WebServiceConfig
    {
        public SoapVersion Version;
        public string WSUrl;
        public string SecurityUrl;
        public int SendTimeout;
        public SoapVersion SecurityVersion;
        public int SecurityTimeout;

        /// <summary>
        /// Security counts as enabled exactly when a token is set, so assigning null to
        /// SecurityToken turns it off.
        /// </summary>
        internal bool UseSecurityFlag { get { return securityToken != null; } }
        internal SoapSecurityToken securityToken = null;

        public WebServiceConfig()
        {
            SendTimeout = 60000; //1 minuto
            SecurityTimeout = 60000; //1 minuto
        }

        public SoapSecurityToken SecurityToken
        {
            get { return securityToken; }
            set { securityToken = value; }
        }

    }
}
