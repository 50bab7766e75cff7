using System;
using System.IO;
using System.Net;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// HTTP POST calls to REST services: UTF-8 text body, response read as text.
    /// </summary>
    public class BReq
    {
        /// <summary>
        /// Posts body to the URL and returns the response text. An empty authorization does not
        /// add the Authorization header; cookie, proxy and timeout (milliseconds, 0 or less =
        /// default) are optional. An HTTP error response throws WebException.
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
        /// Call to a web API: url is scheme and host ("http://127.0.0.1"), to which the port and
        /// method path are appended; param is the body sent.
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
