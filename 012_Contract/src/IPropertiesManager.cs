using System.Collections.Generic;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Impostazioni lette e scritte per sottochiave e chiave, a livello di nazione, regione o ASL.
    /// I valori sono restituiti come object: chi legge una stringa la converte.
    /// </summary>
    public interface IPropertiesManager
    {
        Dictionary<string, object> getResource(string subKey, string region, string asl);

        Dictionary<string, object> getResource(string subKey, string region, string asl, string prefix);

        object getResourceForASL(string subKey, string key, string region, string asl);

        object getResourceForASL(string subKey, string key, string region, string asl, string prefix);

        object getResourceForRegion(string subKey, string key, string region);

        object getResourceForRegion(string subKey, string key, string region, string prefix);

        object getResourceForNation(string subKey, string key, string prefix);

        object getResourceForNation(string subKey, string key);

        bool setResourceForNation(string subKey, string key, object value, string prefix);

        bool setResourceForNation(string subKey, string key, object value);

        bool setResourceForRegion(string subKey, string key, string region, object value, string prefix);

        bool setResourceForRegion(string subKey, string key, string region, object value);

        bool setResourceForASL(string subKey, string key, string region, string asl, object value);

        bool setResourceForASL(string subKey, string key, string region, string asl, object value, string prefix);

        bool delResourceForRegion(string subKey, string key, string region, object value);
    }
}
