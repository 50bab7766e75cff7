/*
 * Chooses a web manager for a data type and hands it the base URL, proxy and timeout unchanged;
 * VerifyResponse gives update checks a result shape.
 */
using Beans.Enums;

namespace SyncMLLibCommon.updater
{
    public class VerifyResponse
    {
        public bool SilentMode { get; set; }
        public bool ExistUpdate { get; set; }
        public string Message { get; set; }
    }

    public static class InstallWebFactory
    {
        /// <summary>
        /// Timeout defaults to 60000 when omitted.
        /// </summary>
        public static AbstractWebManager CreateWebInstaller(DataType type, string baseUrl, System.Net.WebProxy proxy, int timeout = 60000)
        {
            switch (type)
            {
                case DataType.Catalogo:
                    return new InstallWebCatalogue(baseUrl, proxy, timeout);
                case DataType.Mille:
                    return new InstallWebSystems(baseUrl, proxy, timeout);
                case DataType.PharmaBook:
                    return new InstallWebPharmaBook(baseUrl, proxy, timeout);
                // Any DataType outside the three handled cases yields null, so callers must check
                // before use.
                default:
                    return null;
            }

        }
    }
}
