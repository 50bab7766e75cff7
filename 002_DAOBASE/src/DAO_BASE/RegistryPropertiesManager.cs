/*
 * Reads and writes settings under HKEY_LOCAL_MACHINE at prefix + subKey. The default prefix is
 * SOFTWARE\Elvetia-Dedalus\, and the overloads that take a prefix replace it. When the key exists
 * but a value is missing, reads fall back to RGRegole.get_opzione_rgregole_s. The region and
 * nation getters funnel into getResourceForASL with null for the missing levels. Every setter
 * funnels into the six-argument setResourceForASL.
 */
using System;
using Elvetia.Millewin.Contract;
using Microsoft.Win32;
using System.Collections.Generic;
using log4net;
using Utility;
namespace DAO_BASE
{
    class RegistryPropertiesManager : IPropertiesManager
    {
        private static ILog Logger = LogManager.GetLogger(typeof(RegistryPropertiesManager));
        private const string prefix = "SOFTWARE\\Elvetia-Dedalus\\";

        /// <summary>
        /// The fallback runs only when GetValue returns null. It passes the key's full name as
        /// param_1, for example HKEY_LOCAL_MACHINE\SOFTWARE\Elvetia-Dedalus\VERSIONI for subKey
        /// VERSIONI. If the dll lacks the export, the null initial value comes back.
        /// </summary>
        private static object GetRegValue(RegistryKey masterKey, string key, string region, string asl)
        {
            object rv = masterKey.GetValue(key);
            if (rv == null)
            {
                rv = RGRegole.get_opzione_rgregole_s(key, null, region, asl, masterKey.Name, string.Empty, string.Empty);
            }
            return rv;
        }

        public Dictionary<string, object> getResource(string subKey, string region, string asl)
        {
            return getResource(subKey, region, asl, prefix);
        }

        /// <summary>
        /// Returns null when the subkey does not exist. An existing subkey with no values gives an
        /// empty dictionary. Value names are unique within a key, so Add does not hit a duplicate.
        /// </summary>
        public Dictionary<string, object> getResource(string subKey, string region, string asl, string prefix)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // OpenSubKey with a single argument opens the key read-only, and using releases it on
            // every return path.
            using (RegistryKey masterKey = Registry.LocalMachine.OpenSubKey(prefix + subKey))
            {
                if (masterKey != null)
                {
                    string[] msk = masterKey.GetValueNames();
                    foreach (string key in msk)
                    {
                        result.Add(key, GetRegValue(masterKey, key, region, asl));
                    }

                    return (result);
                }

                Logger.Warn("MasterKey not found for subKey " + subKey);
                return null;
            }
        }

        public object getResourceForASL(string subKey, string key, string region, string asl)
        {
            return getResourceForASL(subKey, key, region, asl, prefix);
        }

        public object getResourceForASL(string subKey, string key, string region, string asl, string prefix)
        {
            // A missing subkey returns null without consulting rgregole. The fallback applies only
            // to missing values inside an existing subkey.
            using (RegistryKey masterKey = Registry.LocalMachine.OpenSubKey(prefix + subKey))
            {
                if (masterKey != null)
                {
                    return (GetRegValue(masterKey, key, region, asl));
                }

                Logger.Warn("MasterKey not found for subKey " + subKey);
                return null;
            }
        }

        public object getResourceForRegion(string subKey, string key, string region)
        {
            return getResourceForRegion(subKey, key, region, prefix);
        }

        public object getResourceForRegion(string subKey, string key, string region, string prefix)
        {
            // The null asl makes Session.Handle use a separate cached session for the pair
            // (region, null).
            return getResourceForASL(subKey, key, region, null, prefix);
        }

        public object getResourceForNation(string subKey, string key, string prefix)
        {
            return getResourceForASL(subKey, key, null, null, prefix);
        }

        public object getResourceForNation(string subKey, string key)
        {
            return getResourceForNation(subKey, key, prefix);
        }

        public bool setResourceForNation(string subKey, string key, object value, string prefix)
        {
            return setResourceForASL(subKey, key, null, null, value, prefix);
        }
        public bool setResourceForNation(string subKey, string key, object value)
        {
            return setResourceForASL(subKey, key, null, null, value, prefix);
        }

        public bool setResourceForRegion(string subKey, string key, string region, object value, string prefix)
        {
            return setResourceForASL(subKey, key, region, null, value, prefix);
        }

        public bool setResourceForRegion(string subKey, string key, string region, object value)
        {
            return setResourceForASL(subKey, key, region, null, value, prefix);
        }

        public bool setResourceForASL(string subKey, string key, string region, string asl, object value)
        {
            return setResourceForASL(subKey, key, region, asl, value, prefix);
        }

        /// <summary>
        /// CreateSubKey opens the key for writing and creates it if it is absent. Any failure, such
        /// as lacking write access to HKEY_LOCAL_MACHINE, is logged and reported as false instead
        /// of thrown.
        /// </summary>
        public bool setResourceForASL(string subKey, string key, string region, string asl, object value, string prefix)
        {
            try
            {
                using (RegistryKey masterKey = Registry.LocalMachine.CreateSubKey(prefix + subKey))
                {
                    // SetValue picks the registry value type from the runtime type of value.
                    masterKey.SetValue(key, value);
                    masterKey.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Propert " + key + " was not stored int folder " + prefix + subKey, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always throws NotSupportedException, so callers cannot delete values through this
        /// manager.
        /// </summary>
        public bool delResourceForRegion(string  subKey, string key, string region, object value)
        {
            throw new NotSupportedException();
        }
    }
}
