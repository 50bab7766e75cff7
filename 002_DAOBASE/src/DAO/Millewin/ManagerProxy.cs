using System;
using System.IO;
using System.Xml;
using Elvetia.Millewin.Contract;

namespace DAO.Millewin
{
    /// <summary>
    /// Single access point to the back end managers: creates once per process the real
    /// DAO_BASE classes (settings from the registry, certificates from files, tokens in memory, log,
    /// debug messages, XSLT resources from files) and exposes them through the contract interfaces.
    /// </summary>
    public class ManagerProxy
    {
        private static readonly object _lock = new object();
        private static ManagerProxy _instance = null;

        private ManagerProxy()
        {
            PropertiesManager = new DAO_BASE.RegistryPropertiesManager();
            CertManager = new DAO_BASE.FileCertificateManager();
            TokenManager = new DAO_BASE.MemoryTokenManager();
            DebugLogManager = new DAO_BASE.DebugLogManager();
            DebugMessageManager = new DAO_BASE.DebugMessageManager();
            XsltManager = new DAO_BASE.FileResourceManager();
            XmlResolver = new XsltFolderResolver(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xslt"));
        }

        /// <summary>
        /// Returns the single instance, creating it on the first request.
        /// </summary>
        public static ManagerProxy getInstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ManagerProxy();
                    }
                }
            }
            return _instance;
        }

        public IPropertiesManager PropertiesManager { get; private set; }

        public ICertificateManager CertManager { get; private set; }

        public ITokenManager TokenManager { get; private set; }

        public IDebugLogManager DebugLogManager { get; private set; }

        public IDebugMessageManager DebugMessageManager { get; private set; }

        /// <summary>
        /// XSLT sheets (and the dictionaries next to them) read from the application's xslt folder.
        /// </summary>
        public IResourceManager XsltManager { get; private set; }

        /// <summary>
        /// Resolves the include/import of XSLT sheets: a relative reference with no base document
        /// (the sheet is loaded from text) is looked up in the xslt folder.
        /// </summary>
        public XmlResolver XmlResolver { get; private set; }

        private class XsltFolderResolver : XmlUrlResolver
        {
            private readonly Uri _baseFolder;

            public XsltFolderResolver(string folder)
            {
                _baseFolder = new Uri(folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar);
            }

            public override Uri ResolveUri(Uri baseUri, string relativeUri)
            {
                if ((baseUri == null || baseUri.OriginalString.Length == 0) && !string.IsNullOrEmpty(relativeUri) && !Uri.IsWellFormedUriString(relativeUri, UriKind.Absolute) && !Path.IsPathRooted(relativeUri))
                {
                    return new Uri(_baseFolder, relativeUri);
                }
                return base.ResolveUri(baseUri, relativeUri);
            }
        }
    }
}
