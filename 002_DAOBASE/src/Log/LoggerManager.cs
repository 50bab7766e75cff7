using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Elvetia.Log
{
    /// <summary>
    /// Registers log4net repositories by name, each configured from its own XML file.
    /// </summary>
    public static class LoggerManager
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Creates the repoName repository if it does not exist yet (otherwise reuses the registered one)
        /// and configures it from the given file, reloading it when the file changes. After the call the
        /// loggers are obtained with LogManager.GetLogger(repoName, nomeLogger).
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
