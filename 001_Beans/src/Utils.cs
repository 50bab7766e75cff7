using System;
using System.Collections.Generic;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Conversions between the bean enums and the text codes of the Millewin columns. Each pair
    /// is symmetric: the code written by one conversion is read back by the other as the same
    /// value. An unknown, empty or null code gives null (or string.Empty for conversions
    /// of a null value to text), so the adapter adds no filters and writes no made-up
    /// values.
    /// </summary>
    public static class Utils
    {
        #region Allegati (cart_immagini.tipo)

        public static string ConvertTipoAllegato(TipoAllegato tipo)
        {
            switch (tipo)
            {
                case TipoAllegato.Testo: return "T";
                case TipoAllegato.Immagine: return "I";
                case TipoAllegato.Documento: return "A";
                case TipoAllegato.Multiplo: return "X";
                default: return string.Empty;
            }
        }

        public static TipoAllegato? ConvertTipoAllegato(string tipo)
        {
            switch (Codice(tipo))
            {
                case "T": return TipoAllegato.Testo;
                case "I": return TipoAllegato.Immagine;
                case "A": return TipoAllegato.Documento;
                case "X": return TipoAllegato.Multiplo;
                default: return null;
            }
        }

        #endregion

        #region Impegnative (cart_impegnative.tipo_operaz)

        public static string ConvertTipoImpegnativa(TipoImpegnativa tipo)
        {
            switch (tipo)
            {
                case TipoImpegnativa.Farmaceutica: return "TER";
                case TipoImpegnativa.Specialistica: return "ACC";
                case TipoImpegnativa.Riabilitazione: return "RIA";
                default: return string.Empty;
            }
        }

        public static TipoImpegnativa? ConvertTipoImpegnativa(string tipo)
        {
            switch (Codice(tipo))
            {
                case "TER": return TipoImpegnativa.Farmaceutica;
                case "ACC": return TipoImpegnativa.Specialistica;
                case "RIA": return TipoImpegnativa.Riabilitazione;
                default: return null;
            }
        }

        #endregion

        #region Paziente

        /// <summary>
        /// pazienti.pa_convenzione. Null gives string.Empty: the agreement filter is not applied.
        /// </summary>
        public static string ConvertConvenzione(Convenzione? convenzione)
        {
            if (!convenzione.HasValue)
            {
                return string.Empty;
            }
            switch (convenzione.Value)
            {
                case Convenzione.SSN: return "S";
                case Convenzione.Europeo: return "E";
                case Convenzione.Privato: return "P";
                default: return string.Empty;
            }
        }

        public static Convenzione? ConvertConvenzione(string convenzione)
        {
            switch (Codice(convenzione))
            {
                case "S": return Convenzione.SSN;
                case "E": return Convenzione.Europeo;
                case "P": return Convenzione.Privato;
                default: return null;
            }
        }

        /// <summary>
        /// nos_002.motivo_revoca. Null (no revocation) and Altro give string.Empty.
        /// </summary>
        public static string ConvertStatoRevoca(StatoRevoca? stato)
        {
            if (!stato.HasValue)
            {
                return string.Empty;
            }
            switch (stato.Value)
            {
                case StatoRevoca.Decesso: return "D";
                case StatoRevoca.Trasferimento: return "T";
                case StatoRevoca.Volontaria: return "R";
                default: return string.Empty;
            }
        }

        public static StatoRevoca? ConvertStatoRevoca(string motivo)
        {
            string codice = Codice(motivo);
            if (codice.Length == 0)
            {
                return null;
            }
            switch (codice)
            {
                case "D": return StatoRevoca.Decesso;
                case "T": return StatoRevoca.Trasferimento;
                case "R": return StatoRevoca.Volontaria;
                default: return StatoRevoca.Altro;
            }
        }

        /// <summary>
        /// autorizzazioni.attivata of the SOLE_mmg_1 row.
        /// </summary>
        public static string ConvertPrivacySole(PrivacySole privacy)
        {
            return privacy == PrivacySole.Consentito ? "1" : "0";
        }

        public static PrivacySole? ConvertPrivacySole(string attivata)
        {
            switch (Codice(attivata))
            {
                case "1": return PrivacySole.Consentito;
                case "0": return PrivacySole.NonConsentito;
                default: return null;
            }
        }

        /// <summary>
        /// The letter of the patient type, without the "_" the adapter puts before it in cod_ese.
        /// </summary>
        public static string TipoAssistitoToString(TipoAssistito? tipo)
        {
            if (!tipo.HasValue)
            {
                return string.Empty;
            }
            switch (tipo.Value)
            {
                case TipoAssistito.Residente: return "R";
                case TipoAssistito.Domiciliato: return "D";
                case TipoAssistito.Temporaneo: return "T";
                default: return string.Empty;
            }
        }

        public static TipoAssistito? ConvertTipoAssistito(string tipo)
        {
            switch (Codice(tipo))
            {
                case "R": return TipoAssistito.Residente;
                case "D": return TipoAssistito.Domiciliato;
                case "T": return TipoAssistito.Temporaneo;
                default: return null;
            }
        }

        /// <summary>
        /// cart_profilo.menopchir.
        /// </summary>
        public static string CauseMenopausaToString(CauseMenopausa causa)
        {
            return causa == CauseMenopausa.Chirurgica ? "1" : "0";
        }

        public static CauseMenopausa? StringToCauseMenopausa(string menopchir)
        {
            switch (Codice(menopchir))
            {
                case "1": return CauseMenopausa.Chirurgica;
                case "0": return CauseMenopausa.Naturale;
                default: return null;
            }
        }

        #endregion

        #region Cartella clinica

        /// <summary>
        /// cart_accert.ac_prn. Null gives string.Empty, which searches for printable items exclude.
        /// </summary>
        public static string ConvertAssociabilita(Associabilita? associabilita)
        {
            if (!associabilita.HasValue)
            {
                return string.Empty;
            }
            return associabilita.Value == Associabilita.Associabile ? "S" : "N";
        }

        public static Associabilita? ConvertAssociabilita(string acPrn)
        {
            switch (Codice(acPrn))
            {
                case "S": return Associabilita.Associabile;
                case "N": return Associabilita.NonAssociabile;
                default: return null;
            }
        }

        /// <summary>
        /// cart_descriz.de_flag.
        /// </summary>
        public static string SOVPTypeToString(SOVPType tipo)
        {
            switch (tipo)
            {
                case SOVPType.Soggettivo: return "S";
                case SOVPType.Oggettivo: return "O";
                case SOVPType.Valutazione: return "V";
                case SOVPType.Piano: return "P";
                default: return string.Empty;
            }
        }

        public static SOVPType? StringToSovpType(string deFlag)
        {
            switch (Codice(deFlag))
            {
                case "S": return SOVPType.Soggettivo;
                case "O": return SOVPType.Oggettivo;
                case "V": return SOVPType.Valutazione;
                case "P": return SOVPType.Piano;
                default: return null;
            }
        }

        /// <summary>
        /// cart_terap.tipo_durata.
        /// </summary>
        public static string TipoDurataTerapiaToString(TipoDurataTerapia tipo)
        {
            switch (tipo)
            {
                case TipoDurataTerapia.Giorni: return "G";
                case TipoDurataTerapia.Settimane: return "S";
                case TipoDurataTerapia.Mesi: return "M";
                default: return string.Empty;
            }
        }

        public static TipoDurataTerapia? StringToTipoDurataTerapia(string tipoDurata)
        {
            switch (Codice(tipoDurata))
            {
                case "G": return TipoDurataTerapia.Giorni;
                case "S": return TipoDurataTerapia.Settimane;
                case "M": return TipoDurataTerapia.Mesi;
                default: return null;
            }
        }

        /// <summary>
        /// cart_vaccini.fatto_io: S given at the practice, A given at the practice with a vaccine supplied
        /// by the ASL, X given elsewhere. Without a place the flag stays empty.
        /// </summary>
        public static string LuogoEsecuzioneVaccinoToString(LuogoEsecuzioneVaccino? luogo, bool? fornitoDaAsl)
        {
            if (!luogo.HasValue)
            {
                return string.Empty;
            }
            if (luogo.Value == LuogoEsecuzioneVaccino.Altrove)
            {
                return "X";
            }
            return (fornitoDaAsl ?? false) ? "A" : "S";
        }

        /// <summary>
        /// The reverse of LuogoEsecuzioneVaccinoToString: the key is the place, the value tells whether
        /// the vaccine is supplied by the ASL (null when the place is elsewhere or missing).
        /// </summary>
        public static KeyValuePair<LuogoEsecuzioneVaccino?, bool?> StringToLuogoEsecuzioneVaccino(string fattoIo)
        {
            switch (Codice(fattoIo))
            {
                case "S": return new KeyValuePair<LuogoEsecuzioneVaccino?, bool?>(LuogoEsecuzioneVaccino.Studio, false);
                case "A": return new KeyValuePair<LuogoEsecuzioneVaccino?, bool?>(LuogoEsecuzioneVaccino.Studio, true);
                case "X": return new KeyValuePair<LuogoEsecuzioneVaccino?, bool?>(LuogoEsecuzioneVaccino.Altrove, null);
                default: return new KeyValuePair<LuogoEsecuzioneVaccino?, bool?>(null, null);
            }
        }

        #endregion

        #region Utenti (figure.fi_funz)

        /// <summary>
        /// The letter of figure.fi_funz: T doctor, S on-call/specialist, C associate/
        /// nurse, A undefined/user. The other roles have no letter in figure and give
        /// string.Empty.
        /// </summary>
        public static string TipoUtenteToString(TipoUtente tipo)
        {
            switch (tipo)
            {
                case TipoUtente.Medico: return "T";
                case TipoUtente.Guardia: return "S";
                case TipoUtente.Collaboratore: return "C";
                case TipoUtente.Undefined: return "A";
                default: return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// The code as stored in the column, without padding spaces (char columns add
        /// them) and upper-cased; null becomes an empty string.
        /// </summary>
        private static string Codice(string valore)
        {
            return valore == null ? string.Empty : valore.Trim().ToUpperInvariant();
        }
    }
}
