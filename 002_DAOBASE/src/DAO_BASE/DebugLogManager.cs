/*
 * Writes debug text to log files through log4net and sends level-based messages to named log4net
 * repositories. LogFile, LogRequest and LogResponse all pass through LogFileCore, which writes
 * only when a gate setting allows it. LogFileForced skips that check and calls LogFileForcedCore
 * directly. LogFileForcedCore sets the per-thread LogName and LogExt properties and logs at DEBUG
 * through the overwrite or preserve logger, optionally first as plain text under a develop prefix
 * and then encrypted. Every write reloads its repository from an XML file. LogFileForced is the
 * only public method that lets exceptions reach the caller; all the others catch and discard them.
 */
using System;
using System.Linq;
using System.Xml;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using log4net.Config;
using Elvetia.Log;
using Elvetia.Millewin.Contract;


namespace DAO_BASE
{
    public class DebugLogManager : IDebugLogManager
    {
        /// <summary>
        /// The overwrite logger, repository and config path are used when bOverwriteMode is true,
        /// and the preserve ones otherwise. The static constructor sets all of them once.
        /// </summary>
        static ILog overwriteFileLogger;
        static ILog preserveFileLogger;
        static log4net.Repository.ILoggerRepository overwriteFileRepository = null;
        static log4net.Repository.ILoggerRepository preserveFileRepository = null;
        /// <summary>
        /// These resolve to files under the base directory's logCfg folder, for example
        /// logCfg\FILE_OVERWRITE.log.xml. LogCore reloads this file on every write.
        /// </summary>
        static string overwriteFileConfPath;
        static string preserveFileConfPath;
        /// <summary>
        /// This prefix is prepended to LogName for the plain develop copy, so DEVELOP_LOG\name
        /// differs from the main LogName only by this prefix.
        /// </summary>
        static string relDevelopPath = "DEVELOP_LOG";
        static string absDevelopPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + @"\Temp\Log\" + relDevelopPath;

        /// <summary>
        /// Runs once, before the class is first used. It reuses or creates the two repositories and
        /// takes the logger named "&lt;repo&gt;.Logger" from each, for example
        /// FILE_PRESERVE.Logger. No configuration is loaded here; LogCore loads it on each write.
        /// </summary>
        static DebugLogManager()
        {
            {
                string overwriteFileRepoName = "FILE_OVERWRITE";
                string preserveFileRepoName = "FILE_PRESERVE";
                overwriteFileConfPath = System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logCfg"), overwriteFileRepoName + ".log.xml");
                preserveFileConfPath = System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logCfg"), preserveFileRepoName + ".log.xml");
                overwriteFileRepository = InternalGetRepo(overwriteFileRepoName, overwriteFileConfPath);
                preserveFileRepository = InternalGetRepo(preserveFileRepoName, preserveFileConfPath);
                overwriteFileLogger = log4net.LogManager.GetLogger(overwriteFileRepoName, overwriteFileRepoName + ".Logger");
                preserveFileLogger = log4net.LogManager.GetLogger(preserveFileRepoName, preserveFileRepoName + ".Logger");
            }
        }

        /// <summary>
        /// The whole document is serialized with OuterXml. A null document throws inside the try,
        /// so nothing is written.
        /// </summary>
        public void LogFile(XmlDocument logXmlDocument, string relFileName, bool bOverwriteMode)
        {
            try
            {
                string logString = logXmlDocument.OuterXml;
                LogFileCore(logString, relFileName, bOverwriteMode);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// An empty or null relFileName writes nothing, and a null array throws and is discarded.
        /// </summary>
        public void LogFile(byte[] logByteArray, string relFileName, bool bOverwriteMode)
        {
            try
            {
                if (!string.IsNullOrEmpty(relFileName))
                {
                    // Each byte becomes the character with the same code, not decoded text. For
                    // example, the two UTF-8 bytes of "è" become the two characters "Ã¨".
                    string logString = new string(logByteArray.Select(Convert.ToChar).ToArray());
                    LogFileCore(logString, relFileName, bOverwriteMode);
                }
            }
            catch (Exception)
            { }
        }

        public void LogFile(string logString, string relFileName, bool bOverwriteMode)
        {
            try
            {
                LogFileCore(logString, relFileName, bOverwriteMode);

            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Empty text writes nothing. Characters that are invalid in file names are replaced in the
        /// service name by splitting and rejoining with underscores, so "a/b:c" becomes "a_b_c".
        /// The final name is project + "_" + LogCommon's request name. A null service throws and is
        /// discarded.
        /// </summary>
        public void LogRequest(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            try
            {
                if (string.IsNullOrEmpty(logString)) return;

                service = string.Join("_", service.Split(System.IO.Path.GetInvalidFileNameChars()));
                LogFileCore(logString, project + "_" + LogCommon.GetRequestFilename(service, fileExt), bOverwriteMode);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Follows the same steps as LogRequest but uses LogCommon's response file name.
        /// </summary>
        public void LogResponse(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            try
            {
                if (string.IsNullOrEmpty(logString)) return;

                service = string.Join("_", service.Split(System.IO.Path.GetInvalidFileNameChars()));
                LogFileCore(logString, project + "_" + LogCommon.GetResponseFilename(service, fileExt), bOverwriteMode);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Bypasses the gate check in LogFileCore. Unlike the other entry points, there is no try
        /// here, so a null name or a log4net error reaches the caller.
        /// </summary>
        public void LogFileForced(string logString, string relFileName, bool bOverwriteMode)
        {
            LogFileForcedCore(logString, relFileName, bOverwriteMode);
        }

        #region Implementation IDebugLogManager (String logging)

        /// <summary>
        /// Debug, Info, Warn, Error and Fatal only fix the level and pass the call to
        /// LogStringCore, which selects the repository by name and discards any error.
        /// </summary>
        public void Debug(string logString, string repoName, string loggerName = "")
        {
            LogStringCore(logString, LogLevel.DEBUG, repoName, loggerName);
        }

        public void Info(string logString, string repoName, string loggerName = "")
        {
            LogStringCore(logString, LogLevel.INFO, repoName, loggerName);
        }

        public void Warn(string logString, string repoName, string loggerName = "")
        {
            LogStringCore(logString, LogLevel.WARN, repoName, loggerName);
        }

        public void Error(string logString, string repoName, string loggerName = "")
        {
            LogStringCore(logString, LogLevel.ERROR, repoName, loggerName);
        }

        public void Fatal(string logString, string repoName, string loggerName = "")
        {
            LogStringCore(logString, LogLevel.FATAL, repoName, loggerName);
        }

        #endregion

        #region Implementation IDebugLogManager (LoggerObject logging)

        public void Log(string logString, LogLevel logLevel, string repoName, string loggerName)
        {
            LogStringCore(logString, logLevel, repoName, loggerName);
        }

        /// <summary>
        /// Hands the object itself, not a string, to the chosen logger.
        /// </summary>
        public void Log(LoggerObject loggerObject, LogLevel logLevel, string repoName, string loggerName)
        {
            LogStringCore(loggerObject, logLevel, repoName, loggerName);
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Linear search by exact, case-sensitive name. It is done first because log4net throws if
        /// CreateRepository is called for a name that already exists. confPath is not read in this
        /// method.
        /// </summary>
        static log4net.Repository.ILoggerRepository InternalGetRepo(string repName, string confPath)
        {
            log4net.Repository.ILoggerRepository rep = null;
            foreach (log4net.Repository.ILoggerRepository loopRep in log4net.LogManager.GetAllRepositories())
            {
                if (loopRep.Name == repName)
                {
                    rep = loopRep;
                    break;
                }
            }
            if (rep == null)
            {
                rep = log4net.LogManager.CreateRepository(repName);
            }
            return rep;
        }

        /// <summary>
        /// A name that LogCommon treats as a request or response file is written only when gate
        /// debugging is yes. Any other name is written only when the gate "log" setting is yes.
        /// Both settings are read again on every call, and any failure drops the write.
        /// </summary>
        static void LogFileCore(string logString, string relFileName, bool bOverwriteMode)
        {
            try
            {
                bool isGateOrMwChecksDebug = (LogCommon.IsRequestOrResponseFilename(relFileName) && DAO.Millewin.ManagerProxy.getInstance().DebugMessageManager.IsGateDebugging())
                    || (!LogCommon.IsRequestOrResponseFilename(relFileName) && IsGateLogging());

                if (isGateOrMwChecksDebug)
                {
                    LogFileForcedCore(logString, relFileName, bOverwriteMode);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Splits the name into stem and extension, for example "proj_req.xml" into "proj_req" and
        /// ".xml". A name with no extension, or with nothing before it such as ".xml", writes
        /// nothing. A null name throws here.
        /// </summary>
        static void LogFileForcedCore(string logString, string relFileName, bool bOverwriteMode)
        {
            String relFileExtension = System.IO.Path.GetExtension(relFileName);
            String relFileWithoutExt = relFileName.Substring(0, relFileName.Length - relFileExtension.Length);
            if (!string.IsNullOrEmpty(relFileWithoutExt) && !string.IsNullOrEmpty(relFileExtension))
            {
                // IsGdprActive returns true, so this branch runs on every forced write: an
                // optional plain develop copy is written first, then the text is encrypted for the
                // main file.
                if (IsGdprActive())
                {
                    if (IsGateDevelopLogging())
                    {
                        // The develop copy must be written before the encryption below, because
                        // that step replaces logString.
                        log4net.ThreadContext.Properties["LogName"] = relDevelopPath + "\\" + relFileWithoutExt;
                        log4net.ThreadContext.Properties["LogExt"] = relFileExtension;
                        if (bOverwriteMode)
                        {
                            LogCore(logString, overwriteFileLogger, overwriteFileRepository, overwriteFileConfPath, LogLevel.DEBUG);
                        }
                        else
                        {
                            LogCore(logString, preserveFileLogger, preserveFileRepository, preserveFileConfPath, LogLevel.DEBUG);
                        }
                    }

                    // Null or empty text is written without encryption.
                    if (!string.IsNullOrEmpty(logString))
                    {
                        logString = Crypto.EncryptText(logString);
                    }
                }

                // ThreadContext properties are per thread and are overwritten by every call, so
                // they must be set right before LogCore on the same thread.
                log4net.ThreadContext.Properties["LogName"] = relFileWithoutExt;
                log4net.ThreadContext.Properties["LogExt"] = relFileExtension;
                if (bOverwriteMode)
                {
                    LogCore(logString, overwriteFileLogger, overwriteFileRepository, overwriteFileConfPath, LogLevel.DEBUG);
                }
                else
                {
                    LogCore(logString, preserveFileLogger, preserveFileRepository, preserveFileConfPath, LogLevel.DEBUG);
                }
                
            }
        }

        /// <summary>
        /// Gets or creates the repository named repoName, takes loggerName from it and logs with
        /// logCfg\&lt;repoName&gt;.log.xml as configuration. Any error is discarded.
        /// </summary>
        static void LogStringCore(string logString, LogLevel logLevel, string repoName, string loggerName)
        {
            try 
            {
                string confPath = System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logCfg"), repoName + ".log.xml");
                log4net.Repository.ILoggerRepository rep = InternalGetRepo(repoName, overwriteFileConfPath);
                ILog logger = log4net.LogManager.GetLogger(repoName, loggerName);
                LogCore(logString, logger, rep, confPath, logLevel);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs the same lookup and configuration steps as the string overload, then passes the
        /// LoggerObject on to LogCore.
        /// </summary>
        static void LogStringCore(LoggerObject loggerObject, LogLevel logLevel, string repoName, string loggerName)
        {
            try
            {
                string confPath = System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logCfg"), repoName + ".log.xml");
                log4net.Repository.ILoggerRepository rep = InternalGetRepo(repoName, overwriteFileConfPath);
                ILog logger = log4net.LogManager.GetLogger(repoName, loggerName);
                LogCore(loggerObject, logger, rep, confPath, logLevel);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// ConfigureAndWatch runs on every write, so it reloads the XML into the repository each
        /// time and watches the file. A level outside the five handled cases logs nothing. When
        /// flush is true, the logger's appenders are removed after the write; no caller in this
        /// class passes true.
        /// </summary>
        static void LogCore(string logString, ILog logger, log4net.Repository.ILoggerRepository repo, string confPath, LogLevel logLevel, bool flush = false)
        {
            XmlConfigurator.ConfigureAndWatch(repo, new System.IO.FileInfo(confPath));
            switch (logLevel)
            {
                case LogLevel.DEBUG:
                    logger.Debug(logString);
                    break;
                case LogLevel.INFO:
                    logger.Info(logString);
                    break;
                case LogLevel.WARN:
                    logger.Warn(logString);
                    break;
                case LogLevel.ERROR:
                    logger.Error(logString);
                    break;
                case LogLevel.FATAL:
                    logger.Fatal(logString);
                    break;
            }

            if (flush)
            {
                ((log4net.Repository.Hierarchy.Logger)logger.Logger).RemoveAllAppenders();
            }
        }

        /// <summary>
        /// Object counterpart of the string LogCore, with the same configuration reload and level
        /// switch.
        /// </summary>
        static void LogCore(LoggerObject loggerObject, ILog logger, log4net.Repository.ILoggerRepository repo, string confPath, LogLevel logLevel, bool flush = false)
        {
            XmlConfigurator.ConfigureAndWatch(repo, new System.IO.FileInfo(confPath));
            switch (logLevel)
            {
                case LogLevel.DEBUG:
                    logger.Debug(loggerObject);
                    break;
                case LogLevel.INFO:
                    logger.Info(loggerObject);
                    break;
                case LogLevel.WARN:
                    logger.Warn(loggerObject);
                    break;
                case LogLevel.ERROR:
                    logger.Error(loggerObject);
                    break;
                case LogLevel.FATAL:
                    logger.Fatal(loggerObject);
                    break;
            }

            if (flush)
            {
                ((log4net.Repository.Hierarchy.Logger)logger.Logger).RemoveAllAppenders();
            }
        }

        /// <summary>
        /// Returns true only when the mw_gate "log" setting equals "yes", ignoring case. A missing
        /// value, a lookup error or a cast error gives false.
        /// </summary>
        static bool IsGateLogging()
        {
            try
            {
                string isLoggable = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "log");
                if (!string.IsNullOrEmpty(isLoggable) && isLoggable.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs the same check against mw_gate "develop_log". It controls only the plain develop
        /// copy.
        /// </summary>
        static bool IsGateDevelopLogging()
        {
            try
            {
                string isLoggable = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "develop_log");
                if (!string.IsNullOrEmpty(isLoggable) && isLoggable.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true; the catch cannot change that result.
        /// </summary>
        static bool IsGdprActive()
        {
            try
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }
}
