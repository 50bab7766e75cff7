namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Ruolo di un utente Millewin. I chiamanti usano due gruppi di valori:
    /// - il ruolo di una figura (figure.fi_funz): T Medico, S Guardia, C/I Collaboratore,
    ///   A Undefined. Specialista, Infermiere e Utente sono gli stessi valori con i nomi che usa
    ///   AdoFiguraDao per le stesse lettere della stessa colonna;
    /// - il ruolo nel gruppo di lavoro (Titolare, Sostituto, Collaboratore, Intestatario,
    ///   Associante), impostato dal programma ospite;
    /// - il tipo di utenza (users.tipo_utente): X Admin, C/I User, T Technical, S Secretary.
    /// Undefined è il valore di default.
    /// </summary>
    public enum TipoUtente
    {
        Undefined = 0,
        Medico = 1,
        Guardia = 2,
        Collaboratore = 3,
        Titolare = 4,
        Sostituto = 5,
        Intestatario = 6,
        Associante = 7,
        Admin = 8,
        User = 9,
        Technical = 10,
        Secretary = 11,

        Utente = Undefined,
        Specialista = Guardia,
        Infermiere = Collaboratore
    }
}
