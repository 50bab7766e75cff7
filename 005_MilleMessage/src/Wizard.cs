/*
 * Declares the named integer codes for message icons, the actions a message or wizard step can
 * trigger, wizard field validation checks, wizard kinds and individual message or wizard page
 * identifiers. Each member is given an explicit value, so the numbers stay fixed even if members
 * are reordered or a member is inserted between others.
 */
using System.Windows.Forms;

namespace MilleMessage
{
    /// <summary>
    /// Three icon kinds, numbered 0 to 2. An unassigned IconType defaults to TIP, because TIP is
    /// the member with value 0.
    /// </summary>
    public enum IconType
    {
        TIP = 0,
        INFO = 1,
        WIZARD = 2
    }

    /// <summary>
    /// Actions a message can trigger, numbered 0 to 3. Its default value is OPEN_URL.
    /// </summary>
    public enum MessageAction
    {
        OPEN_URL = 0,
        OPEN_MW_FORM = 1,
        SET_POST_ACTION = 2,
        EXEC_DB_QUERY = 3
    }

    /// <summary>
    /// Actions a wizard can perform, numbered 0 to 14 without gaps. An unassigned value defaults to
    /// REMEMBER_CHOICE.
    /// </summary>
    public enum WizardAction
    {
        REMEMBER_CHOICE = 0,
        SET_REGISTRY_MW_GATE = 1,
        SET_REGISTRY_ELVETIA = 2,
        SET_OPZIONE_DI_UTENTE = 3,
        SET_OPZIONE_DI_TITOLARE = 4,
        SET_OPZIONE_DI_MACCHINA = 5,
        SET_OPZIONE_DI_DATABASE = 6,
        SET_OPZIONE_DI_SISTEMA = 7,
        CREA_UTENTE_MILLEWIN = 8,
        SET_ATTRIBUTO_UTENTE = 9,
        ASSOCIA_UTENTE_TITOLARE = 10,
        ASSOCIA_UTENTE_SOSTITUTO = 11,
        ASSOCIA_UTENTE_COLLABORATORE = 12,
        REGISTRA_ADDON = 13,
        SALVA_CREDENZIALI = 14
    }
    /// <summary>
    /// Members are numbered 0 to 25 with no gaps. Any addition should take 26.
    /// </summary>
    public enum WizardFieldRequirement
    {
        /// <summary>
        /// Because this member is 0, a WizardFieldRequirement that is never assigned reads as
        /// REQUIRED_FIELD, not NONE.
        /// </summary>
        REQUIRED_FIELD = 0,
        IS_NUMERIC = 1,
        IS_NOT_NUMERIC = 2,
        CONFIRM_PASSWORD = 3,
        CONFIRM_PIN = 4,
        VERIFY_USER_ON_ASSO = 5,
        VERIFY_DUPLICATE_FISCAL_CODE_IN_DB = 6,
        VERIFY_DUPLICATE_USERNAME_MW_IN_DB = 7,
        VERIFY_MW_ACTIVATION_CODE = 8,
        VERIFY_FISCAL_CODE_SINTAX = 9,
        VERIFY_ISTAT_CODE = 10,
        VERIFY_EMAIL_ADDRESS = 11,
        VERIFY_PEC_ADDRESS = 12,
        VERIFY_MOBILE_NUMBER = 13,
        VERIFY_PHONE_NUMBER = 14,
        VERIFY_LENGHT_2 = 15,
        VERIFY_LENGHT_3 = 16,
        VERIFY_LENGHT_5 = 17,
        VERIFY_LENGHT_7 = 18,
        VERIFY_LENGHT_8 = 19,
        VERIFY_LENGHT_GREATER_THAN_3 = 20,
        VERIFY_LENGHT_LESS_THAN_11 = 21,
        VERIFY_NOT_WHITE_SPACES = 22,
        VERIFY_NOT_ACCENTED = 23,
        /// <summary>
        /// NONE is 24 and sits among the checks rather than first, so
        /// default(WizardFieldRequirement) does not give it.
        /// </summary>
        NONE = 24,
        VERIFY_FISCAL_CODE_ON_ASSO = 25
    }

    /// <summary>
    /// Four wizard kinds, numbered 0 to 3. The first three names also appear as prefixes of
    /// MilleMessageType members.
    /// </summary>
    public enum MilleWizardType
    {
        MULTI_INFO_DEMO = 0,
        MULTI_INFO_CERTIFICATE_SELECTION = 1,
        WIZARD_NEW_USER = 2,
        WIZARD_PRINTERS = 3,
    }


    /// <summary>
    /// Values run 0 to 40 without gaps. Members 0 to 25 are single messages, and members 26 to 40
    /// are grouped by a wizard-kind prefix and a triple underscore.
    /// </summary>
    public enum MilleMessageType
    {
        DEMO_APRI_SITO_MILLEWIN = 0,
        DEMO_LOREM_IPSUM = 1,
        MILLE_IMPORTER_NEW_ICON = 2,
        MILLE_REPORTER_BTN_INFO = 3,
        MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG = 4,
        MILLEBOOK_AUTHORIZE_COLLABS_TO_ADD_PATIENTS = 5,
        CERTIFICATE_SELECTION = 6,
        AOSTA_NUOVI_SERVIZI_ANAGRAFICI = 7,
        DRARIDOR_FORCED_UPD_WITH_CHOICE = 8,
        DRARIDOR_FORCED_UPD_WITHOUT_CHOICE = 9,
        PROMO_WIZARD_NEW_USER = 10,
        PROMO_CAMPANIA_MASCHERA_INTEGRAZIONE = 11,
        PROMO_CAMPANIA_MASCHERA_INTEGRAZIONE_2 = 12,
        PROMO_VISUALIZZA_IMPEGNATIVA = 13,
        PROMO_EROGABILITA_SAC = 14,
        PROMO_EROGABILITA_SAR = 15,
        PROMO_SISS_NUOVA_AUTENTICAZIONE = 16,
        PROMO_SISS_REFERTI_2_0 = 17,
        PROMO_SISS_ESENZIONI_PRESCRITTORE = 18,
        PROMO_EXPORT_ANAGRAFICHE_CON_ALLEGATI = 19,
        PROMO_NEW_GESTORE_ALLEGATI = 20,
        PROMO_GESTIONE_STUDIO_NEWRRS = 21,
        PROMO_INVIO_PIPP_ASTERCLOUD = 22,
        PROMO_SICILIA_INVIO_VACCINI_ONVAC = 23,
        PROMO_ARPA_NUOVA_AUTENTICAZIONE = 24,
        PROMO_SIST_EDOTTO_INTEGRAZIONE_GESTIONE_FLUSSI = 25,

        /// <summary>
        /// These three steps share the MULTI_INFO_DEMO prefix and take 26 to 28, continuing
        /// straight after 25.
        /// </summary>
        MULTI_INFO_DEMO___1 = 26,
        MULTI_INFO_DEMO___2 = 27,
        MULTI_INFO_DEMO___3 = 28,

        /// <summary>
        /// The nine pages use the WIZARD_NEW_USER prefix and take 29 to 37, from TIPO_UTENTE
        /// through FINE.
        /// </summary>
        WIZARD_NEW_USER___TIPO_UTENTE = 29,
        WIZARD_NEW_USER___DATI_IDENTIFICATIVI = 30,
        WIZARD_NEW_USER___DATI_ANAGRAFICI = 31,
        WIZARD_NEW_USER___DATI_PERSONALI = 32,
        WIZARD_NEW_USER___RECAPITI = 33,
        WIZARD_NEW_USER___ASSOCIATI = 34,
        WIZARD_NEW_USER___ADDON_ATTIVI = 35,
        WIZARD_NEW_USER___CREDENZIALI_MILLEWIN = 36,
        WIZARD_NEW_USER___FINE = 37,

        /// <summary>
        /// These three steps use the MULTI_INFO_CERTIFICATE_SELECTION prefix and take 38 to 40, the
        /// highest values in this enum.
        /// </summary>
        MULTI_INFO_CERTIFICATE_SELECTION___1 = 38,
        MULTI_INFO_CERTIFICATE_SELECTION___2 = 39,
        MULTI_INFO_CERTIFICATE_SELECTION___3 = 40,
    }
}
