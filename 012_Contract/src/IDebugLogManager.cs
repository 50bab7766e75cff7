using System.Xml;
using Eu.Teltaza.MilleCommons.Beans;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Scrittura dei log: file di richiesta/risposta e file generici (in sovrascrittura o in
    /// accodamento) e log per livello su un repository log4net indicato per nome.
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
