namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Address (residence or domicile) of a patient: street and house number are split by
    /// AddressUtils.setCivicAndAddress; Comune is null when the ISTAT code is unknown.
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
