using System;

using Eu.Teltaza.MilleCommons.Beans;

namespace DAO.Millewin
{
    public class CloudUtility
    {
        /// <summary>
        /// Create baseUrl for Millewin Cloud API with the correct Protocol (HTTP/HTTPS)
        /// </summary>
        /// <param name="useHttps">Enable/disable HTTPS. In case of use of default port, you should use HTTPS</param>
        /// <param name="baseUrl">Base or Hostname used </param>
        /// <param name="portNumber">Port Number. Could be empty in case of use of Default Port(80 - 443)</param>
        public static string GetCloudUrl(bool useHttps, string baseUrl, string portNumber)
        {
            string CLOUD_Url = useHttps ? "https://" : "http://";
            CLOUD_Url += baseUrl;
            if (!String.IsNullOrEmpty(portNumber))
            {
                CLOUD_Url += ":";
                CLOUD_Url += portNumber;
            }
            return CLOUD_Url;
        }

        /// <summary>
        /// Each value falls back to a default when unset: the built-in endpoint, no port, and HTTPS
        /// on.
        /// </summary>
        public static void ReadCloudProperties(out string CLOUD_Endpoint, out string CLOUD_Port, out bool CLOUD_UseHttps)
        {
            string resource = null;
            CLOUD_Endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Endpoint");

            // If empty, use the default endpoint
            if (String.IsNullOrEmpty(CLOUD_Endpoint))
            {
                CLOUD_Endpoint = "api.cloudservice.example";
            }

            CLOUD_Port = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Port");
            if (String.IsNullOrEmpty(CLOUD_Port))
            {
                CLOUD_Port = "";
            }
            // In case of typo the property is ignored
            resource = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_UseHttps");
            // Any value that bool.TryParse rejects, including null, keeps HTTPS on.
            if (!bool.TryParse(resource, out CLOUD_UseHttps))
            {
                CLOUD_UseHttps = true;
            }
        }

        public static bool ReadCloudEnabled()
        {
            bool ret;
            string resource = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Enabled");
            // Cloud access is off unless CLOUD_Enabled parses as true, e.g. "True" or "true".
            if (!bool.TryParse(resource, out ret))
            {
                ret = false;
            }
            return ret;
        }
    }
}
