using System;
using System.Diagnostics;
using Eu.Teltaza.MilleCommons.Beans;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Holds the two log functions passed by the caller (application log and request/response
    /// file) and exposes them with one method per level. A null function makes the calls
    /// that would use it silent.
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
        /// Writes the text of a request to the file "..._&lt;servizio&gt;_REQUEST&lt;ext&gt;".
        /// </summary>
        public void LogRequest(string logString, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            delegateLogFile?.Invoke(logString, LogCommon.GetRequestFilename(service, fileExt), bOverwriteMode);
        }

        /// <summary>
        /// Writes the text of a response to the file "..._&lt;servizio&gt;_RESPONSE&lt;ext&gt;".
        /// </summary>
        public void LogResponse(string logString, string service, string fileExt = ".xml", bool bOverwriteMode = false)
        {
            delegateLogFile?.Invoke(logString, LogCommon.GetResponseFilename(service, fileExt), bOverwriteMode);
        }

        /// <summary>
        /// The logger name is that of the method that called LogDebug/LogInfo/....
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
