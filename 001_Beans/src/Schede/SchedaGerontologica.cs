using System;
using Beans.Interface;

namespace Beans.Schede
{
    /// <summary>
    /// Geriatric assessment sheet of the Campania Region (cart_gero_camp table):
    /// physical condition, ADL, IADL, depression, mental state, social situation and care
    /// plan. Yes/no answers are nullable bools: null means not filled in. Choice
    /// fields are enums, converted to and from the table codes by the Convert* methods.
    /// </summary>
    public class SchedaGerontologica
    {
        #region Identificazione e compilazione
        public string Id { get; set; }
        public IIdMw CodicePaziente { get; set; }
        public IIdMw IdMedico { get; set; }
        public DateTime? DataCompilazione { get; set; }
        public DateTime? DataAggiornamento { get; set; }
        public bool SchedaCompleta { get; set; }
        #endregion

        #region Condizione fisica
        public bool? RischioIpotensione { get; set; }
        public string Peso { get; set; }
        public string Altezza { get; set; }
        public string Dentatura { get; set; }
        public string CavoOrale { get; set; }
        public bool? Vista { get; set; }
        public bool? Udito { get; set; }
        public TipiMobilita? Mobilita { get; set; }
        public string NoteMobilita { get; set; }
        public bool Decubito { get; set; }
        public string SedeUlcerazioniDecubito { get; set; }
        public TipoIncontinenza? Incontinenza { get; set; }
        public TipoStatoMentale? StatoMentale { get; set; }
        public bool Cadute { get; set; }
        public bool? Antitetanica { get; set; }
        public bool? Antinfluenzale { get; set; }
        public bool? Antipneumococcica { get; set; }
        public bool CondizioneFisicaCompleta { get; set; }
        #endregion

        #region ADL (indice di Katz)
        public TipiAssistenza? Bagno { get; set; }
        public TipiAssistenza? Vestirsi { get; set; }
        public TipiAssistenzaServizi? Servizi { get; set; }
        public TipiAssistenzaServizi? Spostamenti { get; set; }
        public TipiAssistenzaServizi? Continenza { get; set; }
        public TipiAssistenzaAlimentazione? Alimentazione { get; set; }
        public string RiepilogoAdl { get; set; }
        public string ValutazioneAdl { get; set; }
        public bool AdlCompleta { get; set; }
        #endregion

        #region IADL (scala di Lawton)
        public TipiTelefono? Telefono { get; set; }
        public TipiAcquisti? Acquisti { get; set; }
        public TipiTrasporto? Trasporto { get; set; }
        public TipiFarmaci? Farmaci { get; set; }
        public TipiDenaro? Denaro { get; set; }
        public string RiepilogoIadl { get; set; }
        public string ValutazioneIadl { get; set; }
        public bool IadlCompleta { get; set; }
        #endregion

        #region Depressione (GDS): vero = risposta sì
        public bool? SoddisfattoVita { get; set; }
        public bool? AbbandonatoInteressi { get; set; }
        public bool? VitaVuota { get; set; }
        public bool? Annoiato { get; set; }
        public bool? BuonUmore { get; set; }
        public bool? QualcosaDiBrutto { get; set; }
        public bool? Felice { get; set; }
        public bool? SenzaSperanza { get; set; }
        public bool? ChiusoInCasa { get; set; }
        public bool? SmemoratoPiuDiAltri { get; set; }
        public bool? BelloVivere { get; set; }
        public bool? PrivoDiValore { get; set; }
        public bool? PienoDiEnergia { get; set; }
        public bool? InferioreAAltri { get; set; }
        public bool? Disorientato { get; set; }
        public string PunteggioDepressione { get; set; }
        public string ValutazioneDepressione { get; set; }
        public bool DepressioneCompleta { get; set; }
        #endregion

        #region Stato mentale (SPMSQ di Pfeiffer): vero = risposta giusta
        public bool? SaGiornoOggi { get; set; }
        public bool? SaGiornoSettimana { get; set; }
        public bool? SaPostoAttuale { get; set; }
        public bool? SaNumeroTelefono { get; set; }
        public bool? SaHanni { get; set; }
        public bool? SaDataNascita { get; set; }
        public bool? SaPapa { get; set; }
        public bool? SaPapaPrecedente { get; set; }
        public bool? SaCognomeMadre { get; set; }
        public bool? SaContareIndietro { get; set; }
        public TipoIstruzione? Istruzione { get; set; }
        public string PunteggioStatoMentale { get; set; }
        public string ValutazioneStatoMentale { get; set; }
        public bool StatoMentaleCompleta { get; set; }
        #endregion

        #region Situazione sociale ed economica
        public bool? SituazioneFamiliareIdonea { get; set; }
        public bool? SituazioneAbitativaIdonea { get; set; }
        public bool? SituazioneSocialeIdonea { get; set; }
        public bool? SituazioneEconomicaIdonea { get; set; }
        public bool SituazioneEconomicaCompleta { get; set; }
        #endregion

        #region Problemi, terapie e programma
        public string Problema1 { get; set; }
        public string Problema2 { get; set; }
        public string Problema3 { get; set; }
        public string Terapia1InAtto { get; set; }
        public string Terapia2InAtto { get; set; }
        public string Terapia3InAtto { get; set; }
        public string IndicazioniProgrammaAssistenziale { get; set; }
        #endregion

        #region Scelte e conversioni
        // Each choice is saved in the table as a numeric code "1", "2"... in the order
        // of the enum. An empty or unknown code becomes null.

        /// <summary>Patient mobility.</summary>
        public enum TipiMobilita
        {
            /// <summary>Moves independently.</summary>
            Autonomo = 1,
            /// <summary>With cane, walker or other aids.</summary>
            ConAusili = 2,
            /// <summary>In a wheelchair.</summary>
            Carrozzina = 3,
            /// <summary>Bedridden.</summary>
            Allettato = 4
        }

        public static TipiMobilita? ConvertTipiMobilita(string codice)
        {
            return DaCodice<TipiMobilita>(codice);
        }

        public static string ConvertTipiMobilita(TipiMobilita valore)
        {
            return ACodice(valore);
        }

        /// <summary>Incontinence.</summary>
        public enum TipoIncontinenza
        {
            Assente = 1,
            Urinaria = 2,
            Fecale = 3,
            /// <summary>Urinary and fecal.</summary>
            Doppia = 4
        }

        public static TipoIncontinenza? ConvertIncontinenza(string codice)
        {
            return DaCodice<TipoIncontinenza>(codice);
        }

        public static string ConvertIncontinenza(TipoIncontinenza valore)
        {
            return ACodice(valore);
        }

        /// <summary>Observed mental state.</summary>
        public enum TipoStatoMentale
        {
            Lucido = 1,
            ConfusoOccasionalmente = 2,
            ConfusoSempre = 3
        }

        public static TipoStatoMentale? ConvertStatoMentale(string codice)
        {
            return DaCodice<TipoStatoMentale>(codice);
        }

        public static string ConvertStatoMentale(TipoStatoMentale valore)
        {
            return ACodice(valore);
        }

        /// <summary>ADL level of help for bathing and dressing (Katz index).</summary>
        public enum TipiAssistenza
        {
            /// <summary>No help.</summary>
            Autonomo = 1,
            /// <summary>Help with one part only.</summary>
            AiutoParziale = 2,
            /// <summary>Help with several parts or total.</summary>
            AiutoTotale = 3
        }

        public static TipiAssistenza? ConvertTipiAssistenza(string codice)
        {
            return DaCodice<TipiAssistenza>(codice);
        }

        public static string ConvertTipiAssistenza(TipiAssistenza valore)
        {
            return ACodice(valore);
        }

        /// <summary>ADL level of help for toileting, transferring and continence (Katz index).</summary>
        public enum TipiAssistenzaServizi
        {
            /// <summary>No help.</summary>
            Autonomo = 1,
            /// <summary>With help or aids.</summary>
            ConAiuto = 2,
            /// <summary>Does not do it: bedridden, catheterized....</summary>
            NonEseguito = 3
        }

        public static TipiAssistenzaServizi? ConvertTipiAssistenzaServizi(string codice)
        {
            return DaCodice<TipiAssistenzaServizi>(codice);
        }

        public static string ConvertTipiAssistenzaServizi(TipiAssistenzaServizi valore)
        {
            return ACodice(valore);
        }

        /// <summary>ADL level of help for feeding (Katz index).</summary>
        public enum TipiAssistenzaAlimentazione
        {
            /// <summary>Feeds self.</summary>
            Autonomo = 1,
            /// <summary>Help with cutting or preparing.</summary>
            AiutoParziale = 2,
            /// <summary>Fed by others, by tube or parenterally.</summary>
            Artificiale = 3
        }

        public static TipiAssistenzaAlimentazione? ConvertTipiAssistenzaAlimentazione(string codice)
        {
            return DaCodice<TipiAssistenzaAlimentazione>(codice);
        }

        public static string ConvertTipiAssistenzaAlimentazione(TipiAssistenzaAlimentazione valore)
        {
            return ACodice(valore);
        }

        /// <summary>Telephone use (Lawton IADL).</summary>
        public enum TipiTelefono
        {
            /// <summary>Looks up and dials numbers.</summary>
            Autonomo = 1,
            /// <summary>Dials only a few known numbers.</summary>
            SoloNumeriNoti = 2,
            /// <summary>Answers but does not call.</summary>
            SoloRisponde = 3,
            /// <summary>Does not use the telephone.</summary>
            NonUsa = 4
        }

        public static TipiTelefono? ConvertTipiTelefono(string codice)
        {
            return DaCodice<TipiTelefono>(codice);
        }

        public static string ConvertTipiTelefono(TipiTelefono valore)
        {
            return ACodice(valore);
        }

        /// <summary>Ability to shop (Lawton IADL).</summary>
        public enum TipiAcquisti
        {
            Autonomo = 1,
            SoloPiccoliAcquisti = 2,
            /// <summary>Must be accompanied.</summary>
            Accompagnato = 3,
            Incapace = 4
        }

        public static TipiAcquisti? ConvertTipiAcquisti(string codice)
        {
            return DaCodice<TipiAcquisti>(codice);
        }

        public static string ConvertTipiAcquisti(TipiAcquisti valore)
        {
            return ACodice(valore);
        }

        /// <summary>Use of transport (Lawton IADL).</summary>
        public enum TipiTrasporto
        {
            /// <summary>Uses public transport or drives.</summary>
            Autonomo = 1,
            SoloTaxi = 2,
            MezziPubbliciAccompagnato = 3,
            /// <summary>By car only with others.</summary>
            SoloAutoAccompagnato = 4,
            NonViaggia = 5
        }

        public static TipiTrasporto? ConvertTipiTrasporto(string codice)
        {
            return DaCodice<TipiTrasporto>(codice);
        }

        public static string ConvertTipiTrasporto(TipiTrasporto valore)
        {
            return ACodice(valore);
        }

        /// <summary>Medication management (Lawton IADL).</summary>
        public enum TipiFarmaci
        {
            /// <summary>Correct doses and times.</summary>
            Autonomo = 1,
            /// <summary>If prepared by others.</summary>
            PreparatiDaAltri = 2,
            Incapace = 3
        }

        public static TipiFarmaci? ConvertTipiFarmaci(string codice)
        {
            return DaCodice<TipiFarmaci>(codice);
        }

        public static string ConvertTipiFarmaci(TipiFarmaci valore)
        {
            return ACodice(valore);
        }

        /// <summary>Money management (Lawton IADL).</summary>
        public enum TipiDenaro
        {
            Autonomo = 1,
            /// <summary>Needs help with banking and major expenses.</summary>
            SoloSpeseQuotidiane = 2,
            Incapace = 3
        }

        public static TipiDenaro? ConvertTipiDenaro(string codice)
        {
            return DaCodice<TipiDenaro>(codice);
        }

        public static string ConvertTipiDenaro(TipiDenaro valore)
        {
            return ACodice(valore);
        }

        /// <summary>Education level, which adjusts the number of errors allowed in Pfeiffer's SPMSQ.</summary>
        public enum TipoIstruzione
        {
            /// <summary>Up to primary school.</summary>
            Elementare = 1,
            /// <summary>Middle or high school.</summary>
            Media = 2,
            /// <summary>Beyond high school.</summary>
            Superiore = 3
        }

        public static TipoIstruzione? ConvertTipoIstruzione(string codice)
        {
            return DaCodice<TipoIstruzione>(codice);
        }

        public static string ConvertTipoIstruzione(TipoIstruzione valore)
        {
            return ACodice(valore);
        }

        /// <summary>
        /// Table code for a value: the value's number in the enum, as text.
        /// </summary>
        private static string ACodice<T>(T valore) where T : struct
        {
            return Convert.ToInt32(valore).ToString();
        }

        /// <summary>
        /// Value for a table code; null for an empty or non-numeric code, or one that
        /// matches no enum value.
        /// </summary>
        private static T? DaCodice<T>(string codice) where T : struct
        {
            int numero;
            if (string.IsNullOrWhiteSpace(codice) || !int.TryParse(codice.Trim(), out numero))
            {
                return null;
            }
            if (!Enum.IsDefined(typeof(T), numero))
            {
                return null;
            }
            return (T)Enum.ToObject(typeof(T), numero);
        }
        #endregion
    }
}
