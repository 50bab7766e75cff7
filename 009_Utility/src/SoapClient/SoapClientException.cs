using System;

namespace Utility.SoapClient
{
    /// <summary>
    /// Errore restituito dal servizio con il suo codice (es. ERR_00054, password scaduta).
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
    /// PIN della carta rifiutato o non impostabile sul provider della chiave privata.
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
