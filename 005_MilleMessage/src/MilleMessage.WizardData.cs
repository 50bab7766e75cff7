using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Utility;

namespace MilleMessage
{
    /// <summary>
    /// Classe MilleMessage.
    /// </summary>
    public partial class MilleMessage : Form
    {
        /// <summary>
        /// Compone il nominativo dell'utente ("Nome Cognome") a partire dai dati in sessione (cognomeuser, nomeuser).
        /// </summary>
        /// <returns>Il nominativo dell'utente.</returns>
        private string GetNominativoFromSessionData()
        {
            // Missing attributes become empty strings so the name can still be built from whatever
            // is present.
            string cognome = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "cognomeuser") ?? string.Empty;
            string nome = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "nomeuser") ?? string.Empty;
            // The first name is lowercased before ToTitleCase because ToTitleCase leaves words
            // written entirely in capitals unchanged. The surname is always uppercased. For
            // example, nome "mARIO" with cognome "rossi" gives "Mario ROSSI". With both values
            // missing the result is a single space, never null.
            string nominativo = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nome?.ToLower() ?? string.Empty) + @" " + cognome?.ToUpper();

            return nominativo;
        }

        /// <summary>
        /// Dizionario con dati degli utenti, per la Enterprise Edition.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> _userDataDictionary = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Dizionario con i servizi "aggiuntivi", per la Enterprise Edition.
        /// Item1                    Item2          Item3                  Item4              Item5                 Item6               Item7
        /// Valore per nuovo utente; Nome servizio; Tooltip nuovo utente; Valore per utente; Tooltip utente; Script prima; Script dopo.
        /// </summary>
        static Dictionary<string, List<(string, string, string, string, string, string, string)>> _addonListDictionary = new Dictionary<string, List<(string, string, string, string, string, string, string)>>();

        
        /// <summary>
        /// Variabile di sistema.
        /// </summary>
        private static int _Bottom = 0;

        /// <summary>
        /// Variabile di sistema.
        /// </summary>
        private static int _Left = 0;
        /// <summary>
        /// Oggetto per gestire da multi-thread l'accesso ad aeree condivise di memoria.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Ways a new user authenticates, chosen by region code through WIZARD_NEW_USER_AUTH_MODE.
        /// The codes are the values of WIZARD_NEW_USER_REGIONS: LOMBARDIA gives "030", which gives
        /// SMARTCARD, and PUGLIA gives "160", which gives TOKEN. Regions missing from that map have
        /// no mode there, and no region maps to FILE.
        /// </summary>
        internal enum WizardNewUserAuthMode
        {
            SMARTCARD,
            TOKEN,
            FILE
        }
        
        /// <summary>
        /// Dizionario con le regioni coinvolte nel nuovo modello di autenticazione.
        /// </summary>
        internal static readonly Dictionary<string, string> WIZARD_NEW_USER_REGIONS = new Dictionary<string, string>
        {
            { "ABRUZZO", "130" },
            { "BASILICATA", "170" },
            { "BOLZANO", "041" },
            { "CALABRIA", "180" },
            { "CAMPANIA", "150" },
            { "EMILIA_ROMAGNA", "080" },
            { "FRIULI_VENEZIA_GIULIA", "060" },
            { "LAZIO", "120" },
            { "LIGURIA", "070" },
            { "LOMBARDIA", "030" },
            { "MARCHE", "110" },
            { "MOLISE", "140" },
            { "PIEMONTE", "010" },
            { "PUGLIA", "160" },
            { "SARDEGNA", "200" },
            { "SICILIA", "190" },
            { "TOSCANA", "090" },
            { "TRENTO", "042" },
            { "UMBRIA", "100" },
            { "VALDAOSTA", "020" },
            { "VENETO", "050" },
        };
        
        /// <summary>
        /// Mappatura regione -> modalità autenticazione per nuovo MilleUser.
        /// </summary>
        internal static readonly Dictionary<string, WizardNewUserAuthMode> WIZARD_NEW_USER_AUTH_MODE = new Dictionary<string, WizardNewUserAuthMode>
        {
            { "060", WizardNewUserAuthMode.SMARTCARD },
            { "030", WizardNewUserAuthMode.SMARTCARD },
            { "200", WizardNewUserAuthMode.SMARTCARD },
            { "090", WizardNewUserAuthMode.SMARTCARD },
            { "160", WizardNewUserAuthMode.TOKEN },
        };

        /// <summary>
        /// Lista di regioni con medici sostituti convenzionati.
        /// </summary>
        internal static readonly List<string> SOSTITUTO_CONVENZIONATO_REGIONS = new List<string>
        {
            "041",
            "070",
            "100"
        };

        /// <summary>
        /// Dizionario con alcuni servizi aggiuntivi per cui si rendono necessarie ulteriori credenziali.
        /// </summary>
        internal static readonly Dictionary<string, List<(string, string, string, bool, bool, bool)>> WIZARD_NEW_USER_ADDONS_WITH_CREDENTIALS = new Dictionary<string, List<(string, string, string, bool, bool, bool)>>()
        {
            {
                "093", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("AOSTA_FSE", "per integrazione regionale FSE AOSTA", string.Empty, false, false, false),
                    ("AOSTA_FSE_FIRMA" , "di FIRMA per invio Patient Summary", string.Empty, false, false, false)
                }
            },
            {
                "082", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("BOLZANO", "per integrazione BOLZANO", string.Empty, false, true, false)
                }
            },
            {
                "077", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("LAZIO", "per integrazione regionale MESIR LAZIO", string.Empty, false, false, false)
                }
            },
            {
                "076", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("LIGURIA", "per integrazione regionale LIGURIA", string.Empty, true, true, false)
                }
            },
            {
                "092", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("MARCHE", "per integrazione regionale FSE MARCHE", string.Empty, false, false, false)
                }
            },
            {
                "087", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("PIEMONTE", "per integrazione SIRPE PIEMONTE", string.Empty, true, true, false)
                }
            },
            {
                "080", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("UMBRIA", "per integrazione regionale UMBRIA", string.Empty, false, true, false)
                }
            },
            {
                "075", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("AVACS", "per integrazione invio vaccini AVacS", string.Empty, false, true, false)
                }
            },
            {
                "090", new List<(string, string, string, bool, bool, bool)>()
                {
                    ("MILLEBRIDGE", "per integrazione recupero referti MILLEBRIDGE", string.Empty, false, false, false)
                }
            },

                // Credenziali regionali per il Veneto
                { "062", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "068", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "069", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "070", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "052", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "064", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "044", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
                { "074", new List<(string, string, string, bool, bool, bool)> { ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
        };

        /// <summary>
        /// Lista dei servizi aggiuntivi da nascondere in quanto non ancora implementati.
        /// </summary>
        internal static readonly List<string> WIZARD_NEW_USER_ADDONS_TO_HIDE = new List<string>()
        {
            "003"
        };

        /// <summary>
        /// Aggiorna il testo del bottone con conto alla rovescia; allo scadere esegue l'azione richiesta e chiude la finestra.
        /// </summary>
        /// <param name="btnText">Testo del bottone.</param>
        /// <param name="requestedEndCountDownAction">Azione da eseguire allo scadere del conto alla rovescia.</param>
        /// <param name="timerInterval">Unità di tempo ("M" per minuti, altrimenti secondi).</param>
        private void UpdateCountDownButton(string btnText, string requestedEndCountDownAction, string timerInterval)
        {
            // The counter drops before the check, so each call uses up one unit. A countdown
            // started at N runs the action on the Nth call.
            buttonTicksLeft--;

            // Only an exact zero triggers the action. Otherwise the label of the button named
            // "btn" plus countdownButtonIndex in pnlCustomButtons shows the time left. timerInterval is
            // compared case-sensitively with "M", so any other value, including "m", is shown as
            // seconds. The unit changes only the label, not how much the counter drops per call.
            if (buttonTicksLeft == 0)
            {
                // The action runs before Close, while the form is still open.
                ExecImmediateAction(requestedEndCountDownAction);
                Close();
            }
            else
                // Aggiorno il label del tempo rimanente
                pnlCustomButtons.Controls[string.Format("btn{0}", countdownButtonIndex)].Text = btnText + @" tra " + buttonTicksLeft + (timerInterval.Equals("M") ? @" minuti" : @" secondi");
        }

        /// <summary>
        /// Pairs the confirmation tag of the text box, as key, with its current text, as value.
        /// </summary>
        private KeyValuePair<string, string> GetConfirmFieldValue(TextBox ctrl)
        {
            // First throws InvalidOperationException if the field carries neither CONFIRM_PASSWORD
            // nor CONFIRM_PIN, so call this only on confirmation text boxes. When more than one
            // matching tag comes back, only the first is used.
            var tagWithReq = GetTagsWithFieldRequirement(ctrl, new WizardFieldRequirement[]
                {
                    WizardFieldRequirement.CONFIRM_PASSWORD,
                    WizardFieldRequirement.CONFIRM_PIN
                }).First();

            return new KeyValuePair<string, string>(tagWithReq, ctrl.Text);
        }
    }
}
