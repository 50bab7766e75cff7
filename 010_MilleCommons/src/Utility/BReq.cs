using System;
using System.IO;
using System.Net;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Chiamate HTTP POST a servizi REST: corpo testuale UTF-8, risposta letta come testo.
    /// </summary>
    public class BReq
    {
        /// <summary>
        /// Invia body in POST all'URL e restituisce il testo della risposta. authorization vuoto non
        /// aggiunge l'intestazione Authorization; cookie, proxy e timeout (millisecondi, 0 o meno =
        /// predefinito) sono facoltativi. Una risposta di errore HTTP solleva WebException.
        /// </summary>
        public string HttpPost(string url, string body, string contentType, string authorization, Cookie cookie, int timeout, WebProxy proxy)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            if (timeout > 0)
            {
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
            }
            if (proxy != null)
                request.Proxy = proxy;
            if (!string.IsNullOrEmpty(authorization))
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            if (cookie != null)
            {
                request.CookieContainer = new CookieContainer();
                if (string.IsNullOrEmpty(cookie.Domain))
                    request.CookieContainer.Add(request.RequestUri, cookie);
                else
                    request.CookieContainer.Add(cookie);
            }

            byte[] data = Encoding.UTF8.GetBytes(body ?? string.Empty);
            request.ContentLength = data.Length;
            using (Stream rs = request.GetRequestStream())
            {
                rs.Write(data, 0, data.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Chiamata a un'API web: url è schema e host ("http://127.0.0.1"), a cui si aggiungono porta
        /// e percorso del metodo; param è il corpo inviato.
        /// </summary>
        protected string WebApiCall(string url, int port, string method, string param, string contentType, string authorization, Cookie cookie)
        {
            UriBuilder builder = new UriBuilder(url);
            builder.Port = port;
            string fullUrl = builder.Uri.GetLeftPart(UriPartial.Authority) + (method.StartsWith("/") ? method : "/" + method);
            return HttpPost(fullUrl, param, contentType, authorization, cookie, 0, null);
        }
    }
}
