using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// A Millewin user (users table) as seen by the adapters and the host program.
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
