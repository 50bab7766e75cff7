using System;
using Beans.Interface;

namespace Beans.Schede
{
    /// <summary>
    /// Scheda di valutazione gerontologica della Regione Campania (tabella cart_gero_camp):
    /// condizione fisica, ADL, IADL, depressione, stato mentale, situazione sociale e programma
    /// assistenziale. Le risposte sì/no sono bool nullable: null vuol dire non compilata. I campi
    /// a scelta sono enum, convertiti da e verso i codici della tabella con i metodi Convert*.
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
        // Ogni scelta è salvata nella tabella come codice numerico "1", "2"... nell'ordine
        // dell'enum. Un codice vuoto o sconosciuto diventa null.

        /// <summary>Mobilità del paziente.</summary>
        public enum TipiMobilita
        {
            /// <summary>Si sposta da solo.</summary>
            Autonomo = 1,
            /// <summary>Con bastone, deambulatore o altri ausili.</summary>
            ConAusili = 2,
            /// <summary>In carrozzina.</summary>
            Carrozzina = 3,
            /// <summary>Allettato.</summary>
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

        /// <summary>Incontinenza.</summary>
        public enum TipoIncontinenza
        {
            Assente = 1,
            Urinaria = 2,
            Fecale = 3,
            /// <summary>Urinaria e fecale.</summary>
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

        /// <summary>Stato mentale osservato.</summary>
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

        /// <summary>Livello di aiuto ADL per bagno e vestirsi (indice di Katz).</summary>
        public enum TipiAssistenza
        {
            /// <summary>Nessun aiuto.</summary>
            Autonomo = 1,
            /// <summary>Aiuto per una sola parte.</summary>
            AiutoParziale = 2,
            /// <summary>Aiuto per più parti o totale.</summary>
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

        /// <summary>Livello di aiuto ADL per servizi igienici, spostamenti e continenza (indice di Katz).</summary>
        public enum TipiAssistenzaServizi
        {
            /// <summary>Nessun aiuto.</summary>
            Autonomo = 1,
            /// <summary>Con aiuto o ausili.</summary>
            ConAiuto = 2,
            /// <summary>Non lo fa: allettato, cateterizzato....</summary>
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

        /// <summary>Livello di aiuto ADL per l'alimentazione (indice di Katz).</summary>
        public enum TipiAssistenzaAlimentazione
        {
            /// <summary>Mangia da solo.</summary>
            Autonomo = 1,
            /// <summary>Aiuto per tagliare o preparare.</summary>
            AiutoParziale = 2,
            /// <summary>Alimentato da altri, per sonda o per via parenterale.</summary>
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

        /// <summary>Uso del telefono (IADL di Lawton).</summary>
        public enum TipiTelefono
        {
            /// <summary>Cerca e compone i numeri.</summary>
            Autonomo = 1,
            /// <summary>Compone solo pochi numeri noti.</summary>
            SoloNumeriNoti = 2,
            /// <summary>Risponde ma non chiama.</summary>
            SoloRisponde = 3,
            /// <summary>Non usa il telefono.</summary>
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

        /// <summary>Capacità di fare acquisti (IADL di Lawton).</summary>
        public enum TipiAcquisti
        {
            Autonomo = 1,
            SoloPiccoliAcquisti = 2,
            /// <summary>Deve essere accompagnato.</summary>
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

        /// <summary>Uso dei mezzi di trasporto (IADL di Lawton).</summary>
        public enum TipiTrasporto
        {
            /// <summary>Usa i mezzi pubblici o guida.</summary>
            Autonomo = 1,
            SoloTaxi = 2,
            MezziPubbliciAccompagnato = 3,
            /// <summary>In auto solo con altri.</summary>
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

        /// <summary>Gestione dei farmaci (IADL di Lawton).</summary>
        public enum TipiFarmaci
        {
            /// <summary>Dosi e orari giusti.</summary>
            Autonomo = 1,
            /// <summary>Se preparati da altri.</summary>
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

        /// <summary>Gestione del denaro (IADL di Lawton).</summary>
        public enum TipiDenaro
        {
            Autonomo = 1,
            /// <summary>Serve aiuto per banca e spese importanti.</summary>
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

        /// <summary>Grado di istruzione, che corregge il numero di errori ammessi nello SPMSQ di Pfeiffer.</summary>
        public enum TipoIstruzione
        {
            /// <summary>Fino alla licenza elementare.</summary>
            Elementare = 1,
            /// <summary>Scuola media o superiore.</summary>
            Media = 2,
            /// <summary>Oltre le superiori.</summary>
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
        /// Codice della tabella per un valore: il numero del valore nell'enum, come testo.
        /// </summary>
        private static string ACodice<T>(T valore) where T : struct
        {
            return Convert.ToInt32(valore).ToString();
        }

        /// <summary>
        /// Valore per un codice della tabella; null per un codice vuoto, non numerico o che non
        /// corrisponde a nessun valore dell'enum.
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
