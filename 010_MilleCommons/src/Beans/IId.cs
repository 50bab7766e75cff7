namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Identificativo Millewin nelle sue due forme: IdStr è il testo come sta nelle colonne del
    /// database (codice, userid, fi_medi...), IdEsa lo stesso testo in esadecimale, la forma
    /// usata nelle code e nei messaggi di sincronizzazione.
    /// </summary>
    public interface IId
    {
        string IdStr { get; }
        string IdEsa { get; }
    }
}
