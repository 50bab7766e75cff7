namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Municipality as the adapters read it from the comu_diz table: name (dbvdescr), ISTAT code
    /// (code1), province abbreviation (code2), region code (code4), postcode (code6) and cadastral
    /// code (code7). All values are text and stay null until assigned.
    /// </summary>
    public interface ICity
    {
        string Nome { get; set; }
        string CodiceIstat { get; set; }
        string CodiceCatastale { get; set; }
        string Provincia { get; set; }
        string CodiceRegione { get; set; }
        string Cap { get; set; }
    }
}
