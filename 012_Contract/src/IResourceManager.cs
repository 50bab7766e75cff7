namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Text resources (e.g. XSLT stylesheets) read by key.
    /// </summary>
    public interface IResourceManager
    {
        string getResource(string key);
    }
}
