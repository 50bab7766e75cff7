using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Un utente Millewin (tabella users) come lo vedono gli adapter e il programma ospite.
    /// </summary>
    public interface IUser : IPractitioner
    {
        IdMwUser IdMw { get; set; }
        string Nome { get; set; }
        string Cognome { get; set; }
        new string CodiceFiscale { get; set; }
        new string CodiceRegionale { get; set; }
        new string CodiceAsl { get; set; }
        new string CodiceRegione { get; set; }
        TipoUtente Tipo { get; set; }
    }
}
