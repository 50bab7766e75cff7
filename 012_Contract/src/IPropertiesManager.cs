using System.Collections.Generic;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Settings read and written by subkey and key, at country, region or ASL level.
    /// Values are returned as object: a caller reading a string converts it.
    /// </summary>
    public interface IPropertiesManager
    {
        Dictionary<string, object> getResource(string subKey, string region, string asl);

        object getResourceForASL(string subKey, string key, string region, string asl);

        object getResourceForRegion(string subKey, string key, string region);

        object getResourceForNation(string subKey, string key);

        bool setResourceForNation(string subKey, string key, object value);

        bool setResourceForRegion(string subKey, string key, string region, object value);

        bool setResourceForASL(string subKey, string key, string region, string asl, object value);
    }
}
