using System;

namespace Beans
{
    /// <summary>
    /// Full sheet of a drug of the drug list: adds manufacturer, form,
    /// class, marketing, SSN note, prescribability, SSN regime and monograph to the essential data.
    /// The codes come with their description read from the generic tables.
    /// </summary>
    public class Farmaco : FarmacoBase
    {
        public string Descrizione_Alternativa { get; set; }
        public string Composizione { get; set; }
        public string Classe { get; set; }
        public string Gruppo { get; set; }
        public string Iva { get; set; }
        public string UnitaDiMisura { get; set; }
        public string CodiceStupefacente { get; set; }

        public string CodiceDitta { get; set; }
        public string Ditta { get; set; }
        public string CodiceFormaFarmaceutica { get; set; }
        public string FormaFarmaceutica { get; set; }
        public string CodiceFormaFarmaceuticaRidotta { get; set; }
        public string FormaFarmaceuticaRidotta { get; set; }
        public string CodiceTipoProdotto { get; set; }
        public string TipoProdotto { get; set; }
        public string CodiceTipoRicetta { get; set; }
        public string TipoRicetta { get; set; }
        public string CodiceParticolarita { get; set; }
        public string Particolarita { get; set; }
        public string DettaglioParticolarita { get; set; }
        public string Caratteristica { get; set; }
        public string Contenitore { get; set; }
        public string Temperatura { get; set; }

        /// <summary>Marketing code; its first digit tells whether the drug is on the market.</summary>
        public string Commercio { get; set; }
        public DateTime? DataInizioCommercio { get; set; }
        public DateTime? DataFineCommercio { get; set; }
        public DateTime? DataPrimaRegistrazione { get; set; }

        /// <summary>Reference price of the generic, as text with two decimals.</summary>
        public string EuroFarmacoGenerico { get; set; }

        public NotaSSN NotaSsn { get; set; }
        public Prescrivibilita Prescrivibile { get; set; }
        public RegimeSSN RegimeSsn { get; set; }
        public Monografia TestoMonografia { get; set; }
    }
}
