using System;

namespace Utility.SoapClient
{
    /// <summary>
    /// Error returned by the service with its code (e.g. ERR_00054, password expired).
    /// </summary>
    [Serializable]
    public class SoapClientException : Exception
    {
        public string Code { get; private set; }

        public SoapClientException(string code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Card PIN rejected or not settable on the private key provider.
    /// </summary>
    [Serializable]
    public class PinException : Exception
    {
        public PinException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
