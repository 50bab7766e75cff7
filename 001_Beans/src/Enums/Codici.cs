namespace Beans
{
    /// <summary>
    /// Origine del codice di una intolleranza/allergia: un problema, una prescrizione o un
    /// codice interno.
    /// </summary>
    public enum TipoCodice
    {
        PROBLEMA,
        PRESCRIZIONE,
        Interno
    }

    /// <summary>
    /// Sezione delle opzioni del programma ospite in cui leggere o scrivere un valore.
    /// </summary>
    public enum TipoOpzione
    {
        GENERICA,
        GESTIONE_UTENTE,
        OPZIONI
    }

    /// <summary>
    /// Tipo di un gettone di sincronizzazione: il valore numerico è scritto come testo in
    /// gettoni.tipo ("2" per i gettoni paziente).
    /// </summary>
    public enum TipoGettone : short
    {
        Entrante = 2
    }

    /// <summary>
    /// Stato di una riga di app_queue, salvato come intero nella colonna status: 0 in attesa,
    /// 1 accettata dal destinatario, 2 elaborata, 3 cancellata. Error non è mai scritto: è il
    /// valore restituito quando lo stato non si può leggere.
    /// </summary>
    public enum PrescriptionStatus
    {
        Error = -1,
        Waiting = 0,
        Accepted = 1,
        Processed = 2,
        Deleted = 3
    }

    /// <summary>
    /// Tipologia di una visita/prestazione. Nessun chiamante ne assegna o legge i valori: resta
    /// NonDefinita, il valore di default.
    /// </summary>
    public enum Tipologia
    {
        NonDefinita = 0
    }

    /// <summary>
    /// Tipo di diagnosi di una visita. Come Tipologia, nessun chiamante ne assegna i valori.
    /// </summary>
    public enum TipoDiagnosi
    {
        NonDefinita = 0
    }
}
