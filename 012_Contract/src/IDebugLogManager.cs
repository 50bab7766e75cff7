using System.Xml;
using Eu.Teltaza.MilleCommons.Beans;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Log writing: request/response files and generic files (overwritten or
    /// appended) and per-level logs to a log4net repository given by name.
    /// </summary>
    public interface IDebugLogManager
    {
        void LogFile(XmlDocument logXmlDocument, string relFileName, bool bOverwriteMode);

        void LogFile(string logString, string relFileName, bool bOverwriteMode);

        void LogRequest(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false);

        void LogResponse(string logString, string project, string service, string fileExt = ".xml", bool bOverwriteMode = false);

        void Log(string logString, LogLevel logLevel, string repoName, string loggerName);
    }
}
