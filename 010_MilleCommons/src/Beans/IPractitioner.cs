namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// I dati con cui un medico compare nei documenti e nelle ricette dematerializzate: codice
    /// fiscale, codice regionale, ASL e regione di convenzione.
    /// </summary>
    public interface IPractitioner
    {
        string CodiceFiscale { get; }
        string CodiceRegionale { get; }
        string CodiceAsl { get; }
        string CodiceRegione { get; }
    }
}
