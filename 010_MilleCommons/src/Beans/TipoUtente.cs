namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Role of a Millewin user. Callers use three groups of values:
    /// - the role of a figure (figure.fi_funz): T Medico, S Guardia, C/I Collaboratore,
    ///   A Undefined. Specialista, Infermiere and Utente are the same values under the names
    ///   AdoFiguraDao uses for the same letters of the same column;
    /// - the role in the work group (Titolare, Sostituto, Collaboratore, Intestatario,
    ///   Associante), set by the host program;
    /// - the account type (users.tipo_utente): X Admin, C/I User, T Technical, S Secretary.
    /// Undefined is the default value.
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
