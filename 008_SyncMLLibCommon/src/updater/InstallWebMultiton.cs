/*
 * Keeps one web installer per data type and returns that same instance on later calls. Each
 * installer is created on first request through InstallWebFactory, with a base URL and a timeout
 * resolved from the registry or from defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net;

using Beans.Enums;
using Beans;
namespace SyncMLLibCommon.updater
{
    public static class InstallWebMultiton
    {
        private static Dictionary<DataType, AbstractWebManager> _instances = new Dictionary<DataType, AbstractWebManager>();
        private static string baseUrl = string.Empty;
        private static int _timeout = 60000;
        private static string GetUrl()
        {

            // The registry is read only while baseUrl is empty. When the key or value is missing,
            // the default URL is used and cached.
            if (string.IsNullOrEmpty(baseUrl))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Dedalus\\DrariDor"))
                {
                    if (key != null)
                    {
                        baseUrl = key.GetValue("url_pharma_book", "").ToString();
                        key.Close();

                    }
                }
            }
            baseUrl = string.IsNullOrEmpty(baseUrl) ? "https://api.updates.example/" : baseUrl;
            return baseUrl;
        }


        private static int GetTimeout(int timeout)
        {
            // A caller-supplied timeout other than 60000 always wins and skips the registry.
            if (timeout != 60000) return timeout;

            if (_timeout == 60000)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Dedalus\\DrariDor"))
                {
                    if (key != null)
                    {
                        try
                        {
                            _timeout = Convert.ToInt32(key.GetValue("http_timeout_pharma_book", "").ToString());
                        }
                        catch
                        {
                            // A non-numeric registry value yields 60001, which no longer equals
                            // 60000, so later calls stop rereading the registry.
                            _timeout = 60001;
                        }
                        key.Close();
                    }
                }
                baseUrl = string.IsNullOrEmpty(baseUrl) ? "https://api.updates.example/" : baseUrl;
            }
            return _timeout;
        }
        

        public static AbstractWebManager GetInstace(DataType type, System.Net.WebProxy proxy, int timeout = 60000)
        {
            // Proxy and timeout only matter on the first call for a type; later calls return the
            // cached installer unchanged.
            if (!_instances.ContainsKey(type))
                _instances.Add(type, InstallWebFactory.CreateWebInstaller(type, GetUrl(), proxy, GetTimeout(timeout)));

            return _instances[type];
        }
    }
}
