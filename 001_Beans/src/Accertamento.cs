/*
 * Holds one clinical test as a plain property bag, with no logic, so every value is whatever the
 * code that fills it assigns. It groups the identifiers of patient, doctor, executor, problem and
 * parent test, then the catalogue codes and name, the four dates, the result fields, the cost and
 * exemption data, and the flags and counters.
 */
using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Clinical record test or entry of the test catalogue. The dates stay null until
    /// assigned; EsenzioneApplicata is null when there is no exemption.
    /// </summary>
    public class Accertamento : IAccertamento
    {
        public string Id { get; set; }
        public string RigaId { get; set; }
        /// <summary>
        /// IdPazienteMw, IdMedico and IdEsecutore are IIdMw values; the AbstractIdMw types compare
        /// by IdStr, so two ids built from the same code are equal.
        /// </summary>
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public IIdMw IdEsecutore { get; set; }
        public string IdProblema { get; set; }
        public string RowidProblemaOriginale { get; set; }
        public string IdAccertamentoPadre { get; set; }

        public string CodiceAccertamento { get; set; }
        public string CodiceAccertamentoNomenclatore { get; set; }
        public string FonteNomenclatore { get; set; }
        public string BrancaIniziale { get; set; }
        public string Nome { get; set; }

        public DateTime? DataRegistrazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public DateTime? DataRichiesta { get; set; }
        public DateTime? DataEsecuzione { get; set; }

        public string ValoreBreve { get; set; }
        public string Risultato { get; set; }
        public string AcUm { get; set; }
        public string ValoreNormale { get; set; }
        public string CodiceMwRisultatoFuoriNorma { get; set; }
        public string Codificato { get; set; }

        public string Prezzo { get; set; }
        public string CodiceGiustificativo { get; set; }
        public string OrigineSpesa { get; set; }
        /// <summary>
        /// Typed as EsenzioneBase, so it can hold either a registry entry or an Esenzione, which
        /// derives from it.
        /// </summary>
        public EsenzioneBase EsenzioneApplicata { get; set; }
        /// <summary>
        /// Nullable, so an unset value is kept apart from NonAssociabile, the enum's first (zero)
        /// value.
        /// </summary>
        public Associabilita? Associabilita { get; set; }

        public bool? InEvidenza { get; set; }
        public bool? Stampato { get; set; }

        /// <summary>
        /// Unlike the flags above, these are not nullable: an unassigned value reads as false or 0
        /// and cannot be told from a real false or zero.
        /// </summary>
        public bool IsPngla { get; set; }
        public int Quantita { get; set; }
        public int MaxCiclo { get; set; }
        public int NumPrestazioni { get; set; }
        public string CicloGruppo { get; set; }
        public string CodiceAggiuntivo { get; set; }
        public string Nota { get; set; }

        public string pai_protocollo { get; set; }
        public string pai_procedura { get; set; }
    }
}
