using System.Runtime.CompilerServices;
using Eu.Teltaza.MilleCommons.Beans;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Debug messages for the developer and the mw_gate switches that control debugging.
    /// </summary>
    public interface IDebugMessageManager
    {
        void MsgDbg(string functionName, string message, LogLevel logLevel);

        /// <summary>
        /// The caller's function, source file and line are filled in by the compiler when not
        /// passed.
        /// </summary>
        void MsgDbg(string message, LogLevel logLevel, [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0);

        bool IsGateDebugging();
    }
}
