using System;
using System.Diagnostics;
using Eu.Teltaza.MilleCommons.Beans;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Raccoglie le due funzioni di log passate dal chiamante (log applicativo e file di
    /// richiesta/risposta) e le espone con un metodo per livello. Una funzione nulla rende
    /// silenziose le chiamate che la userebbero.
    /// </summary>
    public class DelegateLogHelper
    {
        public LogExFunction DelegateLogFunction { get; private set; }
        private readonly LogFileFunction delegateLogFile;

        public DelegateLogHelper(LogExFunction delegateLog, LogFileFunction delegateLogFile)
        {
            DelegateLogFunction = delegateLog;
            this.delegateLogFile = delegateLogFile;
        }

        public void LogDebug(string message, Exception ex = null)
        {
            Log(message, LogLevel.DEBUG, ex);
        }

        public void LogInfo(string message, Exception ex = null)
        {
            Log(message, LogLevel.INFO, ex);
        }

        public void LogError(string message, Exception ex = null)
        {
            Log(message, LogLevel.ERROR, ex);
        }

        /// <summary>
        /// Scrive il testo di una richiesta nel file "..._&lt;servizio&gt;_REQUEST&lt;ext&gt;".
        /// </summary>
        public void LogRequest(string logString, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            delegateLogFile?.Invoke(logString, LogCommon.GetRequestFilename(service, fileExt), bOverwriteMode);
        }

        /// <summary>
        /// Scrive il testo di una risposta nel file "..._&lt;servizio&gt;_RESPONSE&lt;ext&gt;".
        /// </summary>
        public void LogResponse(string logString, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            delegateLogFile?.Invoke(logString, LogCommon.GetResponseFilename(service, fileExt), bOverwriteMode);
        }

        /// <summary>
        /// Il nome del logger è quello del metodo che ha chiamato LogDebug/LogInfo/....
        /// </summary>
        private void Log(string message, LogLevel level, Exception ex)
        {
            if (DelegateLogFunction == null)
                return;

            string caller = new StackFrame(2, false).GetMethod()?.Name ?? string.Empty;
            DelegateLogFunction(message, level, caller, ex);
        }
    }
}
