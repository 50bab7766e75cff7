namespace Beans
{
    /// <summary>
    /// Origin of the code of an intolerance/allergy: a problem, a prescription or an
    /// internal code.
    /// </summary>
    public enum TipoCodice
    {
        PROBLEMA,
        PRESCRIZIONE,
        Interno
    }

    /// <summary>
    /// Section of the host program's options where a value is read or written.
    /// </summary>
    public enum TipoOpzione
    {
        GENERICA,
        GESTIONE_UTENTE,
        OPZIONI
    }

    /// <summary>
    /// Type of a synchronization token: the numeric value is written as text in
    /// gettoni.tipo ("2" for patient tokens).
    /// </summary>
    public enum TipoGettone : short
    {
        Entrante = 2
    }

    /// <summary>
    /// State of an app_queue row, saved as an integer in the status column: 0 waiting,
    /// 1 accepted by the recipient, 2 processed, 3 cancelled. Error is never written: it is the
    /// value returned when the state cannot be read.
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
    /// Type of a visit/service. No caller assigns or reads its values: it stays
    /// NonDefinita, the default value.
    /// </summary>
    public enum Tipologia
    {
        NonDefinita = 0
    }

    /// <summary>
    /// Diagnosis type of a visit. As with Tipologia, no caller assigns its values.
    /// </summary>
    public enum TipoDiagnosi
    {
        NonDefinita = 0
    }
}
