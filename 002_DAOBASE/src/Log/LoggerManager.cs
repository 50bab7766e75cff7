using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Elvetia.Log
{
    /// <summary>
    /// Registra i repository log4net per nome, ciascuno configurato dal proprio file XML.
    /// </summary>
    public static class LoggerManager
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Crea il repository repoName se non esiste ancora (altrimenti riusa quello registrato) e
        /// lo configura dal file indicato, rileggendolo quando il file cambia. Dopo la chiamata i
        /// logger si ottengono con LogManager.GetLogger(repoName, nomeLogger).
        /// </summary>
        public static ILoggerRepository AddToLogger(string repoName, FileInfo configFile)
        {
            ILoggerRepository rep = null;
            lock (_lock)
            {
                foreach (ILoggerRepository loopRep in LogManager.GetAllRepositories())
                {
                    if (loopRep.Name == repoName)
                    {
                        rep = loopRep;
                        break;
                    }
                }
                if (rep == null)
                {
                    rep = LogManager.CreateRepository(repoName);
                }
            }
            XmlConfigurator.ConfigureAndWatch(rep, configFile);
            return rep;
        }
    }
}
