/*
 * Holds one patient vaccination as plain settable properties with no logic of its own. Nullable
 * dates, flags and enums let a missing value be told apart from a default one.
 */
using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Patient's vaccination (cart_vaccini) with the extra information kept in
    /// cart_virtual: administration site and route, campaign, place, risk categories,
    /// adverse reactions, vaccination registry data.
    /// </summary>
    public class Vaccino
    {
        public string Id { get; set; }
        public string IdEsterno { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public IIdMw IdMedicoResponsabile { get; set; }

        public string CodiceVaccino { get; set; }
        public string CodiceCodifa { get; set; }
        public string Nome { get; set; }
        public string Descrizione { get; set; }
        public string Dose { get; set; }
        public string NumeroRichiamo { get; set; }
        public string Lotto { get; set; }
        public string Note { get; set; }
        public string CodiceProblema { get; set; }

        public DateTime? DataEsecuzione { get; set; }
        public DateTime? DataScadenza { get; set; }
        public DateTime? DataRegistrazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }

        public string SitoInoculo { get; set; }
        public string ViaDiSomministrazione { get; set; }
        public bool? CampagnaVaccinale { get; set; }
        public bool? PercorsoVaccinale { get; set; }
        public string CodiceInvio { get; set; }
        public string CodicePip { get; set; }
        public string CodiceIstatLuogoVaccinazione { get; set; }
        public string CodiceDistrettoLuogoVaccinazione { get; set; }
        public bool Oscurato { get; set; }
        /// <summary>
        /// Luogo and FornitoDaAsl are encoded together in the single cart_vaccini.fatto_io letter
        /// by Utils.LuogoEsecuzioneVaccinoToString. A null Luogo gives an empty flag, and Altrove
        /// gives "X" whatever FornitoDaAsl holds. Studio gives "A" only when FornitoDaAsl is true,
        /// so Studio with FornitoDaAsl null or false is written as "S".
        /// </summary>
        public LuogoEsecuzioneVaccino? Luogo { get; set; }
        /// <summary>
        /// Utils.StringToLuogoEsecuzioneVaccino reads "S" as false, "A" as true and "X" as null. A
        /// value set here alongside Altrove therefore comes back null after a write and read.
        /// </summary>
        public bool? FornitoDaAsl { get; set; }
        public string LuogoCodice { get; set; }

        public string CodiceCatRischio { get; set; }
        public List<CATEGORIA_RISCHIO> CategorieDiRischio { get; set; }
        public List<string> MotivoVaccinazione { get; set; }
        public List<string> AssociazioneVaccinale { get; set; }

        public string FlagReazioniAvverse { get; set; }
        public DateTime? DataReazioneAvversa { get; set; }
        public List<ReazioneAvversaVaccino> ReazioniAvverse { get; set; }

        public string NoVaxCodice { get; set; }
        public string NoVaxDescrizione { get; set; }
        public string Gravidanza { get; set; }
        public string PregressoCovid { get; set; }
        public string TamponeCovid { get; set; }
        public string AccompagnatoreCodiceFiscale { get; set; }
        public string RecapitoCellulare { get; set; }
        public string RecapitoEmail { get; set; }
        public string ImportTimestamp { get; set; }
    }
}
