using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Residence or domicile address (see IAddress).
    /// </summary>
    public class Indirizzo : IAddress
    {
        public string Via { get; set; }
        public string Numero { get; set; }
        public string Cap { get; set; }
        public string Provincia { get; set; }
        public ICity Comune { get; set; }
    }

    /// <summary>
    /// A postcode of the tab_cap table: IdCap is the numeric key (id_cap), Id the CAP itself
    /// (capi_cap), with the municipality and province it belongs to.
    /// </summary>
    public class Cap
    {
        public Cap(string id, string comune, string provincia)
        {
            Id = id;
            Comune = comune;
            Provincia = provincia;
        }

        public int IdCap { get; set; }
        public string Id { get; set; }
        public string Comune { get; set; }
        public string Provincia { get; set; }
    }

    /// <summary>
    /// A country of the INAIL conversion table: abbreviation, Belfiore (cadastral) code,
    /// name and citizenship.
    /// </summary>
    public class NazioneCittadinanza
    {
        public NazioneCittadinanza(string sigla, string codiceBelfiore, string denominazione, string cittadinanza)
        {
            Sigla = sigla;
            CodiceBelfiore = codiceBelfiore;
            Denominazione = denominazione;
            Cittadinanza = cittadinanza;
        }

        public string Sigla { get; private set; }
        public string CodiceBelfiore { get; private set; }
        public string Denominazione { get; private set; }
        public string Cittadinanza { get; private set; }
    }
}
