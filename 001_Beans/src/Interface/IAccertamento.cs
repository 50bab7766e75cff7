using System;

namespace Beans.Interface
{
    /// <summary>
    /// Clinical record test (exam), a cart_accert row with the cart_mlocal extensions.
    /// Prescribed tests, blood glucose readings and exams read by AbstractAccertamentoAdapter
    /// share this shape. Id and RigaId both carry the row's rowid.
    /// </summary>
    public interface IAccertamento
    {
        string Id { get; set; }
        string RigaId { get; set; }
        IIdMw IdPazienteMw { get; set; }
        IIdMw IdMedico { get; set; }
        IIdMw IdEsecutore { get; set; }
        string IdProblema { get; set; }
        string RowidProblemaOriginale { get; set; }
        string IdAccertamentoPadre { get; set; }

        string CodiceAccertamento { get; set; }
        string CodiceAccertamentoNomenclatore { get; set; }
        string FonteNomenclatore { get; set; }
        string BrancaIniziale { get; set; }
        string Nome { get; set; }

        DateTime? DataRegistrazione { get; set; }
        DateTime? DataAggiornamento { get; set; }
        DateTime? DataRichiesta { get; set; }
        DateTime? DataEsecuzione { get; set; }

        /// <summary>Short value (ac_val), extended result (ac_mem), unit and normal values.</summary>
        string ValoreBreve { get; set; }
        string Risultato { get; set; }
        string AcUm { get; set; }
        string ValoreNormale { get; set; }
        string CodiceMwRisultatoFuoriNorma { get; set; }
        string Codificato { get; set; }

        string Prezzo { get; set; }
        string CodiceGiustificativo { get; set; }
        string OrigineSpesa { get; set; }
        EsenzioneBase EsenzioneApplicata { get; set; }
        Associabilita? Associabilita { get; set; }

        bool? InEvidenza { get; set; }
        bool? Stampato { get; set; }

        /// <summary>Pathway data (PNGLA) kept in cart_mlocal.</summary>
        bool IsPngla { get; set; }
        int Quantita { get; set; }
        int MaxCiclo { get; set; }
        int NumPrestazioni { get; set; }
        string CicloGruppo { get; set; }
        string CodiceAggiuntivo { get; set; }
        string Nota { get; set; }

        /// <summary>PAI protocol and procedure, taken from the row's references.</summary>
        string pai_protocollo { get; set; }
        string pai_procedura { get; set; }
    }
}
