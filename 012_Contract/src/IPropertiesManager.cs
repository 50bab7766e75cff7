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

        object getResourceForASL(string subKey, string key, string region, string asl);

        object getResourceForRegion(string subKey, string key, string region);

        object getResourceForNation(string subKey, string key);

        bool setResourceForNation(string subKey, string key, object value);

        bool setResourceForRegion(string subKey, string key, string region, object value);

        bool setResourceForASL(string subKey, string key, string region, string asl, object value);
    }
}
