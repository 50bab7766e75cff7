using System;

namespace Beans
{
    /// <summary>
    /// Scheda completa di un farmaco del prontuario: ai dati essenziali aggiunge ditta, forma,
    /// classe, commercio, nota SSN, prescrivibilità, regime SSN e monografia. I codici sono
    /// affiancati dalla loro descrizione letta dalle tabelle generiche.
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

        /// <summary>Codice di commercio; la sua prima cifra dice se il farmaco è in commercio.</summary>
        public string Commercio { get; set; }
        public DateTime? DataInizioCommercio { get; set; }
        public DateTime? DataFineCommercio { get; set; }
        public DateTime? DataPrimaRegistrazione { get; set; }

        /// <summary>Prezzo di riferimento del generico, come testo con due decimali.</summary>
        public string EuroFarmacoGenerico { get; set; }

        public NotaSSN NotaSsn { get; set; }
        public Prescrivibilita Prescrivibile { get; set; }
        public RegimeSSN RegimeSsn { get; set; }
        public Monografia TestoMonografia { get; set; }
    }
}
