/*
 * Sends one request per RestApiCaller call through the inherited WebApiCall. Each request is
 * tagged with a session cookie whose value is a GUID created once per instance.
 */
using System;
using System.Net;
using System.Web;

namespace DrariDor
{
    public class HttpRestHelper : Eu.Teltaza.MilleCommons.Utility.BReq
    {
        private int _port = 10200;
        private string _ipaddress = "127.0.0.1";
        private Guid _userid = Guid.Empty;

        public HttpRestHelper(string ipaddress, int port)
        {
            _userid = Guid.NewGuid();
            _ipaddress = ipaddress;
            _port = port;
        }

        public string RestApiCaller(string method, string param)
        {
            string result = string.Empty;
            try
            {
                string url = "http://" + _ipaddress;
                Cookie cookie = new Cookie("__tiny_sessid", _userid.ToString());
                result = WebApiCall(url, _port, method, param, "application/json", "", cookie);                 
            }
            catch (Exception)
            {
            }
            // Any exception leaves result as string.Empty, so callers cannot tell a failure from
            // an empty reply.
            return result;
        }
    }
}
