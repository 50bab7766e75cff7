using System;

namespace Beans.Interface
{
    /// <summary>
    /// Accertamento (esame) di cartella, riga di cart_accert con le estensioni di cart_mlocal.
    /// Gli accertamenti prescritti, le glicemie e gli esami letti da AbstractAccertamentoAdapter
    /// condividono questa forma. Id e RigaId portano entrambi il rowid della riga.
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

        /// <summary>Valore breve (ac_val), risultato esteso (ac_mem), unità e valori normali.</summary>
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

        /// <summary>Dati del percorso (PNGLA) tenuti in cart_mlocal.</summary>
        bool IsPngla { get; set; }
        int Quantita { get; set; }
        int MaxCiclo { get; set; }
        int NumPrestazioni { get; set; }
        string CicloGruppo { get; set; }
        string CodiceAggiuntivo { get; set; }
        string Nota { get; set; }

        /// <summary>Protocollo e procedura PAI, ricavati dai riferimenti della riga.</summary>
        string pai_protocollo { get; set; }
        string pai_procedura { get; set; }
    }
}
