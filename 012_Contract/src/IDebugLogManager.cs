using System.Xml;
using Eu.Teltaza.MilleCommons.Beans;
using Elvetia.Log;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Scrittura dei log: file di richiesta/risposta e file generici (in sovrascrittura o in
    /// accodamento) e log per livello su un repository log4net indicato per nome.
    /// </summary>
    public interface IDebugLogManager
    {
        void LogFile(XmlDocument logXmlDocument, string relFileName, bool bOverwriteMode);

        void LogFile(byte[] logByteArray, string relFileName, bool bOverwriteMode);

        void LogFile(string logString, string relFileName, bool bOverwriteMode);

        void LogRequest(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false);

        void LogResponse(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false);

        void LogFileForced(string logString, string relFileName, bool bOverwriteMode);

        void Debug(string logString, string repoName, string loggerName = "");

        void Info(string logString, string repoName, string loggerName = "");

        void Warn(string logString, string repoName, string loggerName = "");

        void Error(string logString, string repoName, string loggerName = "");

        void Fatal(string logString, string repoName, string loggerName = "");

        void Log(string logString, LogLevel logLevel, string repoName, string loggerName);

        void Log(LoggerObject loggerObject, LogLevel logLevel, string repoName, string loggerName);
    }
}
