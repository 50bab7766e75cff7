using System;

namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Funzione di log applicativo: testo, livello, nome della funzione chiamante (il logger) ed
    /// eventuale eccezione, di cui il destinatario aggiunge messaggio e stack trace.
    /// </summary>
    public delegate void LogExFunction(string logString, LogLevel logLevel, string loggerName, Exception ex = null);

    /// <summary>
    /// Funzione di log applicativo senza eccezione.
    /// </summary>
    public delegate void LogFunction(string logString, LogLevel logLevel, string loggerName);

    /// <summary>
    /// Funzione che scrive un testo in un file di log a sé (richieste e risposte dei servizi):
    /// nome relativo del file e modalità sovrascrittura o accodamento.
    /// </summary>
    public delegate void LogFileFunction(string logString, string relFileName, bool bOverwriteMode);
}
