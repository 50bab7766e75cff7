namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Comune come lo leggono gli adapter dalla tabella comu_diz: nome (dbvdescr), codice ISTAT
    /// (code1), sigla della provincia (code2), codice della regione (code4), CAP (code6) e codice
    /// catastale (code7). Tutti i valori sono testo e restano null finché non assegnati.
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
