using System;

namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Application log function: text, level, name of the calling function (the logger) and
    /// an optional exception, whose message and stack trace the receiver appends.
    /// </summary>
    public delegate void LogExFunction(string logString, LogLevel logLevel, string loggerName, Exception ex = null);

    /// <summary>
    /// Application log function without an exception.
    /// </summary>
    public delegate void LogFunction(string logString, LogLevel logLevel, string loggerName);

    /// <summary>
    /// Function that writes a text to a separate log file (service requests and responses):
    /// relative file name and overwrite or append mode.
    /// </summary>
    public delegate void LogFileFunction(string logString, string relFileName, bool bOverwriteMode);
}
