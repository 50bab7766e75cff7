namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Livello di un messaggio di log, in ordine crescente di gravità (i confronti tipo
    /// "logLevel &lt; LogLevel.ERROR" si basano su quest'ordine). I chiamanti usano sia la grafia
    /// log4net (DEBUG, INFO, WARN, ERROR, FATAL) sia Warning ed Error: sono lo stesso valore, un
    /// solo enum. Enum.Parse accetta tutti i nomi, come li scrive l'opzione debug_level.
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
