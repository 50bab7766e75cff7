namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Indirizzo (residenza o domicilio) di un paziente: via e numero civico sono separati da
    /// AddressUtils.setCivicAndAddress; Comune è null quando il codice ISTAT non è noto.
    /// </summary>
    public interface IAddress
    {
        string Via { get; set; }
        string Numero { get; set; }
        string Cap { get; set; }
        string Provincia { get; set; }
        ICity Comune { get; set; }
    }
}
