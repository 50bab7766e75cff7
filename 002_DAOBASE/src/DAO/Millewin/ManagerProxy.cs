using System;
using System.IO;
using System.Xml;
using Elvetia.Millewin.Contract;

namespace DAO.Millewin
{
    /// <summary>
    /// Punto unico di accesso ai manager del back end: crea una volta per processo le classi
    /// reali di DAO_BASE (impostazioni da registro, certificati da file, token in memoria, log,
    /// messaggi di debug, risorse XSLT da file) e le espone tramite le interfacce del contratto.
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
        /// Restituisce l'istanza unica, creandola alla prima richiesta.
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
        /// Fogli XSLT (e dizionari accanto) letti dalla cartella xslt dell'applicazione.
        /// </summary>
        public IResourceManager XsltManager { get; private set; }

        /// <summary>
        /// Risolve gli include/import dei fogli XSLT: un riferimento relativo senza documento base
        /// (il foglio è caricato da testo) è cercato nella cartella xslt.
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
