/*
 * Holds one prescribed therapy as plain settable properties, with no logic or validation. They
 * fall into groups: identifiers, drug data, dates, dosage, class and codes, and flags.
 * Reference-typed members such as ATC, Principio_Attivo and EsenzioneTerapia stay null until
 * assigned. Nothing here ties the members to each other, so keeping them consistent is up to
 * whoever fills the object.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Prescribed therapy (cart_terap): drug, dosage, class, duration, exemption and prescription
    /// flags. The dates stay null until assigned.
    /// </summary>
    public class Terapia
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdProblema { get; set; }
        public string IdProblemaOriginale { get; set; }

        public string CodiceMinsan { get; set; }
        public string Nome { get; set; }
        public string Confezione { get; set; }
        /// <summary>
        /// Both prices are text, not numbers, so any arithmetic on them needs parsing first.
        /// </summary>
        public string Prezzo { get; set; }
        public string PrezzoRifGenerico { get; set; }
        public ATCcode ATC { get; set; }
        public PrincipioAttivo Principio_Attivo { get; set; }
        public string CodiceForma { get; set; }
        public string TipoProdotto { get; set; }
        public string CodiceParticolarita { get; set; }
        public string CodiceTipoRicetta { get; set; }
        public string CodicePrescrivibilita { get; set; }
        public string CodiceTabellaSsn { get; set; }
        public string NotaSSN { get; set; }

        public DateTime? DataPrecrizione { get; set; }
        public DateTime? DataFine { get; set; }
        public DateTime? DataAggiornamento { get; set; }

        public string Posologia { get; set; }
        /// <summary>
        /// Quantita is a non-nullable int and reads 0 when unset, while Durata and
        /// SomministrazioneGiornaliera are nullable and read null.
        /// </summary>
        public int Quantita { get; set; }
        public int? Durata { get; set; }
        /// <summary>
        /// A nullable enum, so null means no duration type was set.
        /// </summary>
        public TipoDurataTerapia? Tipo_Durata_Mw { get; set; }
        public int? SomministrazioneGiornaliera { get; set; }
        public string UnitaPerSomministrazione { get; set; }

        /// <summary>Current (te_fascia) and original (te_fascia_o) class: "A", "C", "H", "X"...</summary>
        public string Fascia { get; set; }
        public string FasciaOriginale { get; set; }
        public string TipoIniziale { get; set; }
        public string TipoFinale { get; set; }
        /// <summary>"C" for ongoing therapies.</summary>
        public string CodiceMwContinuativo { get; set; }
        public string CodiceMwIndotto { get; set; }
        public string Raggruppa { get; set; }
        public EsenzioneBase EsenzioneTerapia { get; set; }

        /// <summary>
        /// Continuazione and NonSostituibile are plain bools that default to false, whereas
        /// Stampato is nullable and can also be null when not set.
        /// </summary>
        public bool Continuazione { get; set; }
        public bool NonSostituibile { get; set; }
        public bool? Stampato { get; set; }

        public string pai_protocollo { get; set; }
        public string pai_procedura { get; set; }
    }
}
