using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Indirizzo di residenza o domicilio (vedi IAddress).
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
    /// Un CAP della tabella tab_cap: IdCap è la chiave numerica (id_cap), Id il CAP stesso
    /// (capi_cap), con il comune e la provincia a cui appartiene.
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
    /// Una nazione della tabella di conversione INAIL: sigla, codice Belfiore (catastale),
    /// denominazione e cittadinanza.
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
