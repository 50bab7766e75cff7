namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// The data a doctor appears with in documents and electronic prescriptions: tax
    /// code, regional code, and the ASL and region of contract.
    /// </summary>
    public interface IPractitioner
    {
        string CodiceFiscale { get; }
        string CodiceRegionale { get; }
        string CodiceAsl { get; }
        string CodiceRegione { get; }
    }
}
