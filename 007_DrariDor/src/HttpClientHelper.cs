/*
 * Wraps a fixed set of REST endpoints on a remote host, with one static method per path. Each call
 * builds a fresh HttpRestHelper, so every request carries a newly generated session cookie, and
 * passes the path and a query string to RestApiCaller. Results come back as raw strings, and only
 * the host configuration call parses its reply, into a Configuration object.
 */
using System.Web;
using Newtonsoft.Json;
using DrariDor.Services;

namespace DrariDor
{
    public class HttpClientHelper
    {
        public static string UpdatesComponents_get(string ip_address, int port)
        {
            // Get calls send no parameters, so nothing follows the path's trailing question mark.
            string param = string.Empty;
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/updates/components/get.do?", param);
        }

        public static string CatalogoInstallato_get(string ip_address, int port)
        {
            string param = string.Empty;
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/catalogo/installato/get.do?", param);
        }

        public static string CatalogoVersionSetup_get(string ip_address, int port)
        {
            string param = string.Empty;
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/catalogo/version_setup/get.do?", param);
        }

        public static string TranscodVersione_get(string ip_address, int port)
        {
            string param = string.Empty;
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/transcode/version/get.do?", param);
        }

        public static string TranscodContent_get(string ip_address, int port)
        {
            string param = string.Empty;
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/transcode/content/get.do?", param);
        }

        /// <summary>
        /// The caller's param is passed on exactly as given, with no encoding applied here.
        /// </summary>
        public static string TranscodContent_put(string ip_address, int port, string param)
        {
            HttpRestHelper hr = new HttpRestHelper(ip_address, port);
            return hr.RestApiCaller("/transcode/content/put.do?", param);
        }

        public static Configuration RemoteHostConfiguration_get(string ip_address, int port)
        {
            // Stays null when the reply is empty, including the empty string RestApiCaller returns
            // after its own failure, or when deserialization throws, because the bare catch
            // discards the exception.
            Configuration conf = null;
            try
            {
                HttpRestHelper hr = new HttpRestHelper(ip_address, port);
                string result = hr.RestApiCaller("/host/configuration/get.do?", string.Empty);
                if (!string.IsNullOrEmpty(result))
                {
                    conf = JsonConvert.DeserializeObject<Configuration>(result);
                }
            }
            catch
            {
            }
            return conf;
        }
    }
}
