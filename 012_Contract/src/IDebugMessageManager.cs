using System.Runtime.CompilerServices;
using Eu.Teltaza.MilleCommons.Beans;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Messaggi di debug per lo sviluppatore e interruttori mw_gate che governano il debug.
    /// </summary>
    public interface IDebugMessageManager
    {
        void MsgDbg(string functionName, string message, LogLevel logLevel);

        /// <summary>
        /// Funzione, file sorgente e riga del chiamante sono riempiti dal compilatore quando non
        /// vengono passati.
        /// </summary>
        void MsgDbg(string message, LogLevel logLevel, [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0);

        bool IsGateDebugging();
    }
}
