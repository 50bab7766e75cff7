namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Risorse testuali (es. fogli XSLT) lette per chiave.
    /// </summary>
    public interface IResourceManager
    {
        string getResource(string key);
    }
}
