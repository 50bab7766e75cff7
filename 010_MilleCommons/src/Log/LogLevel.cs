namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Level of a log message, in increasing order of severity (comparisons such as
    /// "logLevel &lt; LogLevel.ERROR" rely on this order). Callers use both the log4net
    /// spelling (DEBUG, INFO, WARN, ERROR, FATAL) and Warning and Error: they are the same value,
    /// one enum. Enum.Parse accepts all the names, as the debug_level option writes them.
    /// </summary>
    public enum LogLevel
    {
        DEBUG = 0,
        INFO = 1,
        WARN = 2,
        ERROR = 3,
        FATAL = 4,

        Warning = WARN,
        Error = ERROR
    }
}
