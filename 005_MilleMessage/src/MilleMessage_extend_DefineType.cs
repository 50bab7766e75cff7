/*
 * Fills a message form with content chosen by a MilleMessageType value. A single switch picks, for
 * each type, a form width, a title with an icon, and a sequence of labels, images, rich-text
 * boxes, buttons, a countdown label or a hide checkbox, all through helper methods of the same
 * partial form class. The optional string parameters carry per-call data such as a variant
 * selector, caller-supplied body text, RTF text or a day count, and what they mean depends on the
 * type. Types whose enum names begin with certain prefixes go to separate page builders instead of
 * an explicit case. Besides adding controls, the method writes the form's Width and, for wizard
 * pages, _MaxHeight.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Mail;
using System.Linq;
using Utility;

namespace MilleMessage
{
    public partial class MilleMessage : Form
    {

        /// <summary>
        /// Builds the form's content for one message type by calling the Add* helpers in sequence.
        /// The parameters array is read only by the cases that need it. Where a case reads
        /// parameters?[0], a null array yields null, but an empty array (what a call with no extra
        /// arguments passes) throws IndexOutOfRangeException, so callers of those types must supply
        /// the expected elements.
        /// </summary>
        private void DefineType(MilleMessageType milleMessageType, params string[] parameters)
        {
            // The enum value alone selects the layout. Any value without its own case falls to the
            // default branch, which routes by name prefix.
            switch (milleMessageType)
            {
                // A demo message with a fixed 500-pixel width and a single link.
                case MilleMessageType.DEMO_APRI_SITO_MILLEWIN:

                    this.Width = 500;
                    this.AddTitle("Apri sito Millewin", IconType.TIP);
                    // The text contains the quoted link word twice. The one link entry passes 2 as
                    // its identifier, so that number, not the label text alone, is what ties the
                    // entry to a place in the sentence.
                    AddLabel("Clicca sul prossimo ''qui'' per aprire il sito di Millewin: ''qui''", new List<(string label, string action, int linkIdentifier)>() { new("qui", "OPEN_URL=www.vendor.example", 2) }, false, false, true, false, false, true);

                    break;

                // A demo with a long unbroken paragraph and no links, using the AddLabel overload
                // that takes no link list.
                case MilleMessageType.DEMO_LOREM_IPSUM:

                    this.Width = 500;
                    this.AddTitle("LOREM IPSUM (test justify)", IconType.TIP);
                    AddLabel("Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum", false, false, true, false, false);
                    break;

                // The body text is not fixed here: it comes entirely from the caller's first
                // parameter. The two link entries attach form-opening actions (OPEN_MW_FORM=...)
                // to the labels "Report archiviati" and "Opzioni".
                case MilleMessageType.MILLE_REPORTER_BTN_INFO:

                    this.Width = 520;
                    this.AddTitle("Finestra 'Dati scaricati'", IconType.INFO);
                    // Link entries here are (label, action) pairs with no identifier. Actions are
                    // KEY=value command strings that the label control interprets.
                    AddLabel(parameters?[0], new List<(string label, string action)> { ( "Report archiviati", "OPEN_MW_FORM=report_dati_archiviati" ), ( "Opzioni", "OPEN_MW_FORM=opzioni" ) }, false, false, true, false, false, true);
                    break;

                case MilleMessageType.MILLE_IMPORTER_NEW_ICON:
                    // Only the exact string "TO_VIEW" sets the flag. A null array, a null element
                    // or any other value (for example "TO_APPROVE") gives false, which selects the
                    // approve-variant image and texts.
                    bool choose_image = parameters?[0]?.Equals("TO_VIEW") == true;
                    // The image and the three paragraphs below all follow the same flag, so the
                    // picture and the wording always describe the same variant.
                    var img = choose_image ? Properties.Resources.tip_mille_importer_new_icon_TO_VIEW : Properties.Resources.tip_mille_importer_new_icon_TO_APPROVE;

                    string messaggio_paragrafo_1 = choose_image ? "Millewin ha appena terminato di aggiornare le vaccinazioni relative ai tuoi pazienti." : "Sono presenti nuovi dati da acquisire relativi ai tuoi pazienti. Devi visionare i dati ricevuti per decidere se li vuoi acquisire in cartella.";
                    string messaggio_paragrafo_2 = choose_image ? "Ogni volta che ricevi nuovi dati, Millewin colora di verde l'icona dei Dati scaricati per avvertirti che ci sono nuove informazioni che puoi visualizzare." : "Ogni volta che ricevi nuovi dati da approvare, Millewin colora di giallo l'icona dei Dati scaricati per avvertirti che ci sono nuove informazioni che devi visualizzare.";
                    string messaggio_Paragrafo_3 = choose_image ? "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare il report degli ultimi dati scaricati relativi ai tuoi assistiti." : "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare i dati da approvare relativi ai tuoi assistiti.";

                    // The width comes from the chosen image plus a fixed margin of 120. For
                    // example, a 400-pixel-wide image gives a 520-pixel form.
                    this.Width = img.Width + 120;
                    this.AddTitle("Icona 'Dati scaricati'", IconType.TIP);
                    // The first two paragraphs share one label, separated by a blank line. The
                    // picture and then the third paragraph follow as separate controls.
                    AddLabel(messaggio_paragrafo_1 + Environment.NewLine + Environment.NewLine + messaggio_paragrafo_2, false, false, true, false, false);
                    AddPictureBox(img);
                    AddLabel(messaggio_Paragrafo_3, false, false, true, false, false);
                    // The string is the setting name that the hide checkbox is tied to for this
                    // message.
                    AddCheckBoxToHideThisMessage("millemsg_hide_icona_importer");
                    break;

                // img was declared in an earlier case section. Variables declared in one section
                // are in scope for the whole switch block, so later cases reassign it without a
                // new declaration. Each case must assign it before use.
                case MilleMessageType.MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG:
                    img = Properties.Resources.tip_mb_auth_sosti;

                    // Same width rule as elsewhere: image width plus 120.
                    this.Width = img.Width + 120;
                    this.AddTitle("NOVITA'", IconType.TIP);
                    AddLabel("Da oggi puoi consentire ai sostituti di gestire le automisurazioni e i messaggi inviati dai pazienti."
                        + Environment.NewLine
                        + Environment.NewLine
                        + "L'opzione è disponibile nella sezione 'impostazioni'", false, false, true, false, false);
                    AddPictureBox(img);
                    AddCheckBoxToHideThisMessage("millemsg_hide_mb_auth_sosti");
                    break;

                case MilleMessageType.MILLEBOOK_AUTHORIZE_COLLABS_TO_ADD_PATIENTS:
                    // firstImg and secondImg are declared here and reused by later cases through
                    // the switch block's shared scope.
                    var firstImg = Properties.Resources.tip_mb_auth_collabs_to_ad_patients_1;
                    var secondImg = Properties.Resources.tip_mb_auth_collabs_to_ad_patients_2;

                    // The wider of the two images sets the width, so neither is narrower than the
                    // form's content area. For example, widths 380 and 450 give 450 + 120 = 570.
                    this.Width = Math.Max(firstImg.Width, secondImg.Width) + 120;
                    this.AddTitle("NOVITA'", IconType.TIP);
                    AddLabel("Da oggi puoi consentire ai collaboratori associati di arruolare i tuoi pazienti."
                        + Environment.NewLine
                        + Environment.NewLine
                        + "La nuova opzione è presente nella finestra \"Impostazione permessi\""
                        , false, false, true, false, false);
                    // Text and pictures alternate, so each explanatory label sits directly above
                    // the screenshot it describes.
                    AddPictureBox(firstImg);

                    AddLabel("Dopo aver abilitato il permesso, i collaboratori associati potranno vedere il pulsante che consente loro di arruolare i pazienti", false, false, true, false, false);
                    AddPictureBox(secondImg);
                    AddCheckBoxToHideThisMessage("millemsg_hide_mb_add_patients");
                    break;

                case MilleMessageType.CERTIFICATE_SELECTION:
                    // For example, "SARDEGNA_FIRMA" or any other value starting with "SARDEGNA"
                    // collapses to "SARDEGNA", while any other value is used as given. If the
                    // parameter is null, the title begins with an empty name, because
                    // interpolating null gives an empty string.
                    string instance = parameters?[0]?.StartsWith("SARDEGNA") == true ? "SARDEGNA" : parameters?[0];
                    // Only the exact value "SARDEGNA_FIRMA" selects the signing-certificate
                    // variant. Every other value, including other "SARDEGNA" prefixes, selects the
                    // authentication variant.
                    string inParentesi = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? "di firma" : "di autenticazione";
                    // This text and the second and third images use the same exact-match test, so
                    // the instructions and the screenshots stay in step.
                    string certificateToSelect = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? "con il tuo NOME e COGNOME e la data di scadenza della tua CNS" : "con il tuo CODICE FISCALE e la data di scadenza della tua CNS";
                    firstImg = Properties.Resources.certificate_selection_1;
                    secondImg = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? Properties.Resources.certificate_selection_3_NOME : Properties.Resources.certificate_selection_3_CF;
                    var thirdImg = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? Properties.Resources.certificate_selection_4_NOME : Properties.Resources.certificate_selection_4_CF;

                    // The width depends only on the first image. The second and third images are
                    // not measured.
                    this.Width = firstImg.Width + 120;
                    // For example, "SARDEGNA_FIRMA" produces the title "SARDEGNA: scelta del
                    // certificato di firma".
                    this.AddTitle($"{instance}: scelta del certificato {inParentesi}", IconType.INFO);
                    // inParentesi is upper-cased only here in the body (for example "DI FIRMA");
                    // the title keeps it lower-case.
                    AddLabel("Per accedere ai servizi regionali devi selezionare il tuo certificato " + inParentesi.ToUpper() + "." + Environment.NewLine + Environment.NewLine + "Nella finestra ''Certificati'' che si aprirà, segui questi semplici passi:" + Environment.NewLine + Environment.NewLine + "1) clicca su ''Altre opzioni'':", false, false, true, false, false);
                    AddPictureBox(firstImg);

                    // The numbered steps are separate labels so that a screenshot can be placed
                    // between each pair.
                    AddLabel("2) scorri i certificati che verranno mostrati e clicca sul certificato " + certificateToSelect + ":", false, false, true, false, false);
                    AddPictureBox(secondImg);

                    AddLabel("3) clicca sul tasto ''OK'':", false, false, true, false, false);
                    AddPictureBox(thirdImg);

                    // No hide checkbox is added for this type, so the message offers no opt-out.
                    break;

                case MilleMessageType.AOSTA_NUOVI_SERVIZI_ANAGRAFICI:
                    // No image is shown, so the width is a fixed value rather than one derived
                    // from a picture.
                    this.Width = 520;
                    this.AddTitle("Servizi anagrafici regionali", IconType.INFO);
                    // Four line breaks before the last sentence push the link line away from the
                    // bullet list. The link entry attaches a URL action to the word "qui".
                    AddLabel("Poichè dal 17 ottobre 2022 la regione ha modificato i servizi anagrafici esposti, sono cambiate le modalità di accesso ed utilizzo degli stessi come di seguito descritto: "
                        + Environment.NewLine + Environment.NewLine +
                        " - da questo menù non saranno più disponibili i dati anagrafici e le esenzioni ma solo i referti "
                        + Environment.NewLine + Environment.NewLine +
                        " - ad ogni avvio di Millewin verrà proposto di recuperare dal server regionale le scelte e le revoche "
                        + Environment.NewLine + Environment.NewLine +
                        " - all'ingresso in visita verranno allineate automaticamente le esenzioni del singolo assistito "
                        + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine +
                        "Fai click qui per accedere alla pagina dei video tutorial.", new List<(string label, string action)> { ("qui", "OPEN_URL=https://www.vendor.example/aggiornamenti/progetti/valle-daosta-aggiornamento/valle-daosta-servizi-anagrafici/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_aosta_nuovi_servizi");
                    break;

                // The first parameter selects between two audiences.
                case MilleMessageType.PROMO_WIZARD_NEW_USER:

                    // Exactly "C" selects the "Utente" menu name and the collaborator screenshot.
                    // Anything else, including null, selects "Medico" and the doctor screenshot.
                    var utenteMedico = parameters?[0]?.Equals("C") == true ? "Utente" : "Medico";
                    img = parameters?[0]?.Equals("C") == true ? Properties.Resources.promo_wizard_new_user_per_collaboratore : Properties.Resources.promo_wizard_new_user_per_medico;

                    this.Width = img.Width + 120;
                    this.AddTitle("Creazione Nuovo utente", IconType.TIP);
                    // The menu name chosen above is concatenated into the last line so the text
                    // matches the screenshot.
                    AddLabel("Da oggi puoi inserire un nuovo utente direttamente da Millewin!"
                        + Environment.NewLine + Environment.NewLine +
                        "In pochi semplici passi, una procedura wizard ti guiderà nell'inserimento di:" + Environment.NewLine +
                        "  - un nuovo titolare" + Environment.NewLine +
                        "  - un nuovo sostituto o un collaboratore, scegliendo da subito a quali titolari associarlo" + Environment.NewLine + Environment.NewLine +
                        "La funzionalità è disponibile nel menu " + utenteMedico + " -> Nuovo Utente"
                        , false, false, false, false, false);
                    AddPictureBox(img);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_wiz_new_usr");
                    break;

                // This case and the next one share the same image and title. They differ in the
                // listed features and in the hide-setting suffix ("001" versus "002").
                case MilleMessageType.PROMO_CAMPANIA_MASCHERA_INTEGRAZIONE:
                    img = Properties.Resources.promo_campania_maschera_integrazione;

                    this.Width = img.Width + 120;
                    this.AddTitle("CAMPANIA: nuove funzionalità", IconType.TIP);
                    AddLabel("Dal menu Scambio dati => Integrazione CAMPANIA da oggi sono disponibili due nuove funzionalità!"
                        + Environment.NewLine +
                        Environment.NewLine +
                        "  - Report vaccinazioni non inviate" + Environment.NewLine +
                        "  - Screening HCV elenco assistiti (dal menu Servizi aggiuntivi)" + Environment.NewLine
                        , false, false, false, false, false);
                    AddPictureBox(img);
                    // The link entry here carries an identifier (1), like the three-value overload
                    // used elsewhere, and this call passes false as its final flag.
                    AddLabel("Per maggiori informazioni clicca qui.", new List<(string label, string action, int linkIdentifier)>() { new("qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_CAMPANIA/Integrazione_CAMPANIA.pdf", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_campania_001");
                    break;

                case MilleMessageType.PROMO_CAMPANIA_MASCHERA_INTEGRAZIONE_2:
                    img = Properties.Resources.promo_campania_maschera_integrazione;

                    this.Width = img.Width + 120;
                    this.AddTitle("CAMPANIA: nuove funzionalità", IconType.TIP);
                    // The escaped quotes around the menu path are part of the displayed text.
                    AddLabel("Dal menu \"Scambio dati => Integrazione CAMPANIA => Servizi aggiuntivi\" da oggi sono disponibili due nuove funzionalità!"
                        + Environment.NewLine +
                        Environment.NewLine +
                        "  - Gestione PT Presidi diabetici" + Environment.NewLine +
                        "  - Consultazione PT RANOLAZINA" + Environment.NewLine + Environment.NewLine
                        , false, false, false, false, false);
                    AddPictureBox(img);
                    AddLabel("Per maggiori informazioni clicca qui.", new List<(string label, string action, int linkIdentifier)>() { new("qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_CAMPANIA/Integrazione_CAMPANIA.pdf", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_campania_002");
                    break;

                case MilleMessageType.PROMO_VISUALIZZA_IMPEGNATIVA:
                    // Two screenshots are loaded, but only the first one sets the width.
                    firstImg = Properties.Resources.promo_visualizza_impegnativa_mwin;
                    secondImg = Properties.Resources.promo_visualizza_impegnativa_gstudio;

                    this.Width = firstImg.Width + 120;
                    AddTitle("Visualizza impegnativa", IconType.TIP);
                    AddLabel("Da oggi puoi visualizzare nuovamente l'impegnativa per ristamparla o rinviarla per email direttamente dalla cartella dell'assistito!" +
                    Environment.NewLine + Environment.NewLine + "Dalla cartella dell'assistito:"
                    + Environment.NewLine + "  - seleziona le impegnative"
                    + Environment.NewLine + "  - tasto destro del mouse -> Visualizza impegnativa"
                    , false, false, true, false, false);
                    AddPictureBox(firstImg);

                    AddLabel("Verranno visualizzate le impegnative da ristampare o rinviare per email:", false, false, true, false, false);
                    AddPictureBox(secondImg);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_visual_imp");
                    break;

                // The SAC and SAR variants share the same image, title and body text. They differ
                // only in the closing label and its link.
                case MilleMessageType.PROMO_EROGABILITA_SAC:
                    img = Properties.Resources.promo_erogabilita;

                    this.Width = img.Width + 120;
                    AddTitle("Visualizza stato erogabilità impegnativa", IconType.TIP);
                    AddLabel("Da oggi è possibile visualizzare lo stato dell’impegnativa (erogabilità) direttamente dalla cartella dell’assistito selezionando la prescrizione!"
                    + Environment.NewLine + Environment.NewLine + "Dalla cartella dell'assistito:"
                    + Environment.NewLine + "  - selezionare la riga dell’impegnativa"
                    + Environment.NewLine + "  - tasto destro del mouse -> \"Visualizza stato erogabilità impegnativa\""
                    + Environment.NewLine + "Millewin mostrerà lo stato dell’impegnativa, di seguito un esempio:"
                    + Environment.NewLine
                    , false, false, true, false, false);
                    AddPictureBox(img);
                    // The interpolated Environment.NewLine values break the note into three lines,
                    // and the link entry attaches the URL to the phrase "clicca qui".
                    AddLabel($"IMPORTANTE: per consentire l'utilizzo della funzionalità ad utenti associati (collaboratori, sostituti, mmg associati) è necessario che il MMG Titolare/Sostituto abbia attivato la nuova opzione{Environment.NewLine}\"Abilita stato erogabilità ad utenti associati\" presente nel menu \"SistemaTS -> Settings -> Proprietà -> Proprietà\"{Environment.NewLine}Per maggiori informazioni > clicca qui.", new List<(string label, string action)> { ("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/come-controllare-lerogabilita-stato-dellimpegnativa-nelle-regioni-sac/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_erogabilita_sac");
                    break;

                case MilleMessageType.PROMO_EROGABILITA_SAR:
                    img = Properties.Resources.promo_erogabilita;

                    this.Width = img.Width + 120;
                    AddTitle("Visualizza stato erogabilità impegnativa", IconType.TIP);
                    AddLabel("Da oggi è possibile visualizzare lo stato dell’impegnativa (erogabilità) direttamente dalla cartella dell’assistito selezionando la prescrizione!"
                    + Environment.NewLine + Environment.NewLine + "Dalla cartella dell'assistito:"
                    + Environment.NewLine + "  - selezionare la riga dell’impegnativa"
                    + Environment.NewLine + "  - tasto destro del mouse -> \"Visualizza stato erogabilità impegnativa\""
                    + Environment.NewLine + "Millewin mostrerà lo stato dell’impegnativa, di seguito un esempio:"
                    + Environment.NewLine
                    , false, false, true, false, false);
                    AddPictureBox(img);
                    // The $ prefix has no placeholders here; the string is plain text.
                    AddLabel($"Per maggiori informazioni > clicca qui.", new List<(string label, string action)> { ("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/come-controllare-lerogabilita-stato-dellimpegnativa-nelle-regioni-sar/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_erogabilita_sac");
                    break;

                case MilleMessageType.PROMO_GESTIONE_STUDIO_NEWRRS:
                    firstImg = Properties.Resources.promo_gestione_studio_newrrs_1;
                    secondImg = Properties.Resources.promo_gestione_studio_newrrs_2;

                    // The width follows the first screenshot; the second is not measured.
                    this.Width = firstImg.Width + 120;
                    AddTitle("Novità: Gestione Studio", IconType.TIP);
                    AddLabel($"A partire dalla versione 20.0.53, l'interfaccia di Gestione Studio cambia: sono stati tolti i pulsanti per l'invio e il recupero delle impegnative al cloud.{Environment.NewLine}", false, false, true, false, false);
                    AddPictureBox(firstImg);
                    AddLabel($"Tutte le impegnative tra collaboratore e titolare su postazioni remote saranno scambiate automaticamente tramite la sincronizzazione cloud NewRRS:{Environment.NewLine}", false, false, true, false, false);
                    AddPictureBox(secondImg);
                    // Each interpolated fragment starts with its own line break, so the three
                    // conditions appear as separate bullet lines.
                    AddLabel($"La sincronizzazione avviene:" +
                        $"{Environment.NewLine}  - all'avvio di Millewin" +
                        $"{Environment.NewLine}  - ogni 15 minuti durante l'utilizzo della cartella clinica" +
                        $"{Environment.NewLine}  - alla chiusura di Millewin{Environment.NewLine}", false, false, true, false, false);
                    AddLabel($"Per maggiori informazioni > clicca qui.", new List<(string label, string action)> { ("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/come-avviene-linvio-delle-prescrizioni-al-cloud/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_gs_newrrs");
                    break;
                case MilleMessageType.PROMO_INVIO_PIPP_ASTERCLOUD:
                    // One screenshot sits between the description labels and the link label.
                    img = Properties.Resources.promo_ppip_astercloud;

                    this.Width = img.Width + 120;
                    AddTitle("Invio Pipp Toscana Centro verso software regionale \"Astercloud\"", IconType.TIP);
                    AddLabel($"Per i medici delle quattro zone della USL Toscana Centro è stata realizzata l'integrazione per l'invio massivo delle prestazioni aggiuntive (PPIP, ADI - ADP) verso il software regionale Astercloud. Per i medici della zona USLTC di Empoli, l'integrazione sostituisce la precedente modalità di invio del file.{Environment.NewLine}", false, false, true, false, false);
                    AddLabel($"La nuova funzionalità \"PPIP Toscana – Astercloud\"  è presente nei seguenti menu di Millewin:" +
                        $"{Environment.NewLine}  - Scambio Dati -> Integrazione Toscana" +
                        $"{Environment.NewLine}  - Scambio Dati ->  Integrazione Usl Toscana Centro{Environment.NewLine}", false, false, true, false, false);
                    AddPictureBox(img);
                    AddLabel($"Per maggiori informazioni clicca qui.", new List<(string label, string action)> { ("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/estrazione-ppip-toscana-centro/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_ppip_aster");
                    break;
                case MilleMessageType.PROMO_SISS_NUOVA_AUTENTICAZIONE:
                    img = Properties.Resources.promo_siss_nuova_autenticazione;

                    this.Width = img.Width + 120;
                    AddTitle("Novità della versione", IconType.TIP);
                    // This heading label passes true for the first two flags, which the plain body
                    // labels leave false.
                    AddLabel("NUOVA MODALITÀ DI ACCESSO AI SERVIZI SISS", true, true, true, false, false);
                    // Two consecutive Environment.NewLine values leave a blank line between the
                    // two sentences.
                    AddLabel($"Da oggi l'accesso ai servizi regionali avviene tramite la nuova modalità di autenticazione richiesta dal SISS, che consente l’accesso online da qualsiasi browser.{Environment.NewLine}{Environment.NewLine}Proseguendo Millewin aprirà la pagina del portale Regione Lombardia per consentire l’autenticazione tramite \"Accesso con Carta SISS\" oppure \"Accesso con Firma Remota\".", false, false, true, false, false);
                    AddPictureBox(img);
                    // The phrase "clicca qui" appears twice in the text. The two link entries
                    // share that label and differ only in their identifiers (1 and 2) and their
                    // targets, so the identifier is what keeps the two links apart.
                    AddLabel($"Completato il processo di autenticazione ai servizi SISS, sarà possibile lavorare in Millewin come di consueto.{Environment.NewLine}{Environment.NewLine}IMPORTANTE: tale modalità non richiede l’utilizzo della PdL SISS Locale; nel caso risulti già avviata premere l’icona \"Chiudi SISS\" presente sul desktop.{Environment.NewLine}Per informazioni sulla disattivazione dell’avvio automatico della PdL SISS Locale clicca qui.{Environment.NewLine}{Environment.NewLine}Per maggiori informazioni sulla nuova modalità di autenticazione clicca qui.", new List<(string label, string action, int linkIdentifier)> { ("clicca qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_SISS/SISS_Informativa.pdf", 1), ("clicca qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_SISS/SISS_NuovaAutenticazione_APIManager.pdf", 2) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_siss_nuova_autenticazione");
                    break;
                case MilleMessageType.PROMO_SISS_REFERTI_2_0:
                    img = Properties.Resources.promo_siss_referti_2_0;

                    this.Width = img.Width + 120;
                    AddTitle("Novità della versione", IconType.TIP);
                    AddLabel("CONSULTAZIONE REFERTI SU FSE", true, true, true, false, false);
                    // The bullet characters and the indentation are literal text, so the label
                    // carries the nested list layout by itself.
                    AddLabel($"Per accedere al servizio:{Environment.NewLine}{Environment.NewLine}   • dalla cartella dell'assistito fare click sul menu \"Scambio dati -> Servizi Integrazione SISS\"{Environment.NewLine}{Environment.NewLine}   • nel riquadro SERVIZI SU ASSISTITO selezionare una delle seguenti modalità:{Environment.NewLine}        ▫ \"FSE - Tutti\" -> tutti i documenti pubblicati su FSE{Environment.NewLine}        ▫ \"FSE - Referti\" -> per referti di tipo SPECIALISTICO LABORATORIO e RADIOLOGIA{Environment.NewLine}{Environment.NewLine}   • fare click su \"Elenca\" per visualizzare la lista dei documenti presenti su FSE", false, false, false, false, false);
                    AddPictureBox(img);
                    AddLabel($"Per maggiori informazioni sul servizio \"Consultazione REFERTI su FSE\" clicca qui.", new List<(string label, string action, int linkIdentifier)> { ("clicca qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_SISS/SISS_ConsultazioneReferti_FSEv2.0.pdf", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_siss_referti_2_0");
                    break;
                case MilleMessageType.PROMO_SISS_ESENZIONI_PRESCRITTORE:
                    firstImg = Properties.Resources.promo_siss_esenzioni_prescrittore_1;
                    secondImg = Properties.Resources.promo_siss_esenzioni_prescrittore_2;

                    // The first screenshot sets the width; the second is shown later without being
                    // measured.
                    this.Width = firstImg.Width + 120;
                    AddTitle("Novità della versione", IconType.TIP);
                    AddLabel("CONSULTAZIONE ESENZIONI PRESCRITTORE", true, true, true, false, false);
                    AddLabel($"Il servizio Consultazione Esenzioni Prescrittore restituisce, per assistiti non in carico, l’anagrafica del cittadino, il medico scelto e le eventuali esenzioni.{Environment.NewLine}Accedere dalla maschera di integrazione di progetto (Scambio dati -> Servizi Integrazione SISS):{Environment.NewLine}{Environment.NewLine}   • fare click su Ricerca Assistito", false, false, false, false, false);
                    AddPictureBox(firstImg);
                    // The steps are split across labels so that each screenshot follows the step
                    // it illustrates.
                    AddLabel($"   • inserire le ultime 5 cifre della Tessera Sanitaria ed il Codice Fiscale dell’assistito. Fare click su Ricerca", false, false, false, false, false);
                    AddPictureBox(secondImg);
                    AddLabel($"Per maggiori informazioni sul nuovo servizio Consultazioni Esenzioni Prescrittore clicca qui.", new List<(string label, string action, int linkIdentifier)> { ("clicca qui", "OPEN_URL=https://download.vendor.example/files/Integrazione_SISS/SISS_ConsultazioneEsenzioniPrescrittore.pdf", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_siss_esenzioni_prescrittore");
                    break;
                case MilleMessageType.PROMO_NEW_GESTORE_ALLEGATI:
                    // A single screenshot sets the width.
                    img = Properties.Resources.promo_new_getore_allegati;

                    this.Width = img.Width + 120;
                    AddTitle("Novità della versione", IconType.TIP);
                    AddLabel("NUOVA MASCHERA ALLEGATI", true, true, true, false, false);
                    AddLabel($"E' attiva la nuova maschera degli Allegati richiamabile dall'omonimo link nella cartella del paziente", false, false, false, false, false);
                    AddPictureBox(img);
                    // A plain label with no link, placed between the picture and the link label.
                    AddLabel($"Al fine di garantire la tutela dei dati degli assistiti, tutti gli allegati saranno cifrati e visualizzabili solo all'interno di Millewin.", false, false, false, false, false);
                    AddLabel($"Per informazioni sulla nuova maschera clicca qui", new List<(string label, string action, int linkIdentifier)> { ("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/allegati-1", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_new_gestore_allegati");
                    break;
                case MilleMessageType.PROMO_EXPORT_ANAGRAFICHE_CON_ALLEGATI:
                    img = Properties.Resources.promo_export_anagrafiche_con_allegati;

                    this.Width = img.Width + 120;
                    AddTitle("Novità: Export con allegati ed Export Multiplo", IconType.TIP);
                    // The literal bullets and blank lines inside one label lay out the two export
                    // options.
                    AddLabel($"Da oggi sono disponibili in Millewin le funzioni di Export ed Export Multiplo, che consentono di:{Environment.NewLine}{Environment.NewLine}   • esportare la cartella di un paziente con i relativi allegati{Environment.NewLine}{Environment.NewLine}   • esportare un gruppo di pazienti con i relativi allegati{Environment.NewLine}", false, false, false, false, false);

                    AddPictureBox(img);
                    AddLabel("Per maggiori informazioni clicca qui.", new List<(string label, string action, int linkIdentifier)>() { new("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/come-esportare-ed-importare-le-cartelle-dei-pazienti-1", 1) }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_export_anagrafiche_con_allegati");
                    break;
                case MilleMessageType.PROMO_SICILIA_INVIO_VACCINI_ONVAC:
                    // Unlike most two-image cases, the second screenshot sets the width here.
                    firstImg = Properties.Resources.promo_sicilia_invio_vaccini_onvac_1;
                    secondImg = Properties.Resources.promo_sicilia_invio_vaccini_onvac_2;

                    // The first image is not measured, so it does not affect the form width.
                    this.Width = secondImg.Width + 120;
                    AddTitle("Integrazione con il software regionale OnVAC per l'invio delle vaccinazioni", IconType.TIP);
                    AddLabel($"È ora disponibile una nuova funzionalità che permette di:{Environment.NewLine}{Environment.NewLine}   • Inviare in tempo reale la somministrazione delle vaccinazioni al gestionale OnVAC{Environment.NewLine}{Environment.NewLine}   • Estrarre e inviare le vaccinazioni già registrate{Environment.NewLine}", false, false, false, false, false);
                    AddLabel($"Con questa novità, cambia la finestra di inserimento dei vaccini:", false, false, true, false, false);
                    AddPictureBox(firstImg);
                    AddLabel($"Inoltre, l'invio delle vaccinazioni pregresse può essere effettuato tramite l'integrazione \"Invio vaccinazioni (OnVAC)\" disponibile nel menu: Servizi aggiuntivi > Scambio dati/integrazione FSE-INI:", false, false, true, false, false);
                    AddPictureBox(secondImg);
                    // The target-typed new(...) builds a (label, action) pair with no identifier.
                    // The link word is "qui".
                    AddLabel($"Per maggiori informazioni, visita la guida disponibile qui.", new List<(string label, string action)> { new("qui", "OPEN_URL=https://faq.vendor.example/docs/invio-vaccini-sicilia-onvac") }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_sicilia_invio_vaccini_onvac");
                    break;

                case MilleMessageType.PROMO_ARPA_NUOVA_AUTENTICAZIONE:
                    // A single image and plain labels, followed by a link and the hide checkbox.
                    img = Properties.Resources.promo_arpa_nuova_autenticazione;

                    this.Width = img.Width + 120;
                    AddTitle("Nuova modalità di accesso ai servizi regionali", IconType.TIP);
                    AddLabel("Da oggi l'accesso ai servizi regionali avviene attraverso la nuova modalità che consente l'autenticazione anche tramite SPID e CIE oltre che con CNS (smartcard).", false, false, false, false, false);
                    // The trailing space in the text is part of the displayed string.
                    AddLabel("Dopo il login in Millewin si aprirà il browser dell'infrastruttura per l'autenticazione: ", false, false, true, false, false);
                    AddPictureBox(img);
                    AddLabel("Completato il processo di autenticazione, sarà possibile lavorare in Millewin come di consueto.", false, false, true, false, false);
                    AddLabel("Per maggiori informazioni, clicca qui.", new List<(string label, string action)> { new("qui", "OPEN_URL=https://faq.vendor.example/docs/come-autenticarsi-ai-servizi-regionali-arpa") }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_arpa_nuova_autenticazione");
                    break;

                case MilleMessageType.PROMO_SIST_EDOTTO_INTEGRAZIONE_GESTIONE_FLUSSI:
                    // The instructions are split before and after the screenshot; the link label
                    // comes last.
                    img = Properties.Resources.promo_sist_edotto_integrazione_gestione_flussi;

                    this.Width = img.Width + 120;
                    AddTitle("Gestione flussi Edotto", IconType.TIP);
                    AddLabel("E’ possibile rendicontare gli accessi domiciliari (ADP, ADI, ADPv) e le prestazioni di particolare impegno (PIPP) direttamente da Millewin, in sostituzione dell'applicativo MillewinEdotto.", false, false, true, false, false);
                    AddLabel($"Dal menu 'Scambio Dati' -> 'Integrazione Puglia':{Environment.NewLine}- selezionare 'Servizi aggiuntivi' -> 'Gestione flussi Edotto'{Environment.NewLine}- si apre la schermata di estrazione dati", false, false, true, false, false);
                    AddPictureBox(img);
                    AddLabel($"- indicare la tipologia da estrarre (PIPP o Accessi Domiciliari){Environment.NewLine}- indicare il periodo e fare click sul tasto 'Estrai'{Environment.NewLine}- fare click su 'Invia' per completare il processo", false, false, true, false, false);
                    AddLabel($"Per maggiori informazioni > clicca qui.", new List<(string label, string action)> { new("clicca qui", "OPEN_URL=https://faq.vendor.example/docs/come-estrarre-ed-inviare-le-ppip-al-sistema-edotto") }, false, false, true, false, false, false);
                    AddCheckBoxToHideThisMessage("millemsg_hide_promo_sist_edotto_integrazione_gestione_flussi");
                    break;

                // Expects three parameters: [0] caller-supplied RTF text, [1] the remaining days
                // as text, [2] a flag string. An array with fewer elements throws
                // IndexOutOfRangeException.
                case MilleMessageType.DRARIDOR_FORCED_UPD_WITH_CHOICE:
                    string RTF_euro = parameters?[0];
                    string dayLeft = parameters?[1];
                    // The third parameter is converted to bool by the shared utility helper, and
                    // it chooses between the single-station and all-stations wording.
                    bool aggiornaTutti = Utility.GenericUtils.string2logic(parameters?[2]);

                    // Extra height for the first rich-text box. It stays 0 unless the all-stations
                    // branch sets it.
                    int heightToAdd = 0;
                    // A verbatim string, so single backslashes are literal RTF: a colour table,
                    // \qj for justified text, and \b ... \b0 around bold text. The day count is
                    // inserted as given, with no escaping.
                    string msg = @"{\rtf1\ansi{\colortbl;\red0\green0\blue255;} \line \qj \b GIORNI RIMANENTI: " + dayLeft + @" \b0 \line \line ";
                    if (aggiornaTutti)
                    {
                        // In this non-verbatim string, "\\line" becomes the RTF control word \line
                        // once compiled. The longer text gets 160 extra pixels of height and a
                        // 780-pixel form.
                        msg += "Si ricorda che è necessario procedere con l'aggiornamento di tutte le postazioni entro il tempo indicato, al termine del quale la procedura verrà avviata automaticamente al primo accesso in Millewin e potrebbe richiedere il riavvio del sistema. \\line \\line Invitiamo ad aggiornare anche il SERVER della medicina di gruppo da Mille Live Update => Aggiornamenti. \\line In caso di mancato aggiornamento della postazione server, questo sarà eseguito automaticamente.";
                        heightToAdd = 160;
                        this.Width = 780;
                    }
                    else
                    {
                        // The single-station text is shorter, so the width is 670 and no extra
                        // height is added.
                        msg += "Si ricorda che è necessario procedere con l'aggiornamento della postazione entro il tempo indicato, al termine del quale la procedura verrà avviata AUTOMATICAMENTE al primo accesso in Millewin e potrebbe richiedere il RIAVVIO del sistema.";
                        this.Width = 670;
                    }
                    // Ends the body with a final RTF line break.
                    msg += " \\line ";

                    this.AddTitle("AGGIORNAMENTO IMPORTANTE", IconType.INFO);
                    // Both rich-text boxes use 15 and vertical scroll bars. Only the first
                    // receives the extra height computed above.
                    this.AddRichTextBox(msg, 15, RichTextBoxScrollBars.Vertical, heightToAdd);
                    // The caller's RTF is displayed as given. A null first parameter passes null
                    // through to AddRichTextBox.
                    this.AddRichTextBox(RTF_euro, 15, RichTextBoxScrollBars.Vertical);

                    // Each button is a (caption, action, third value) triple with an empty third
                    // value. The actions SET_POST_ACTION=nothing and SET_POST_ACTION=doUpdate
                    // record what should happen after the form closes.
                    this.AddCustomButtons(new List<(string, string, string)> { ("Chiudi", "SET_POST_ACTION=" + "nothing", string.Empty), ("Aggiorna", "SET_POST_ACTION=" + "doUpdate", string.Empty) }, 100);
                    break;


                case MilleMessageType.DRARIDOR_FORCED_UPD_WITHOUT_CHOICE:
                    string RTF_euro_1 = parameters?[0];
                    // The day count is fixed at 0 in this variant, and the text announces an
                    // automatic close rather than offering a choice.
                    string msg_1 = @"{\rtf1\ansi{\colortbl;\red0\green0\blue255;} \line \qj \b GIORNI RIMANENTI: 0 \b0 \line \line ATTENZIONE: l'aggiornamento è indispensabile per il corretto utilizzo del programma. \line \line Millewin verrà chiuso automaticamente al termine del conto alla rovescia per eseguire l'installazione dell'aggiornamento. \line ";

                    this.Width = 670;
                    this.AddTitle("AGGIORNAMENTO IMPORTANTE", IconType.INFO);
                    this.AddRichTextBox(msg_1, 15, RichTextBoxScrollBars.Vertical);
                    this.AddRichTextBox(RTF_euro_1, 15, RichTextBoxScrollBars.Vertical);

                    // se trovato, setto a countdown tale altrimenti a 600 secondi
                    int countdown = 600;
                    // Any failure keeps the 600-second default, because the assignment inside the
                    // try block never completes.
                    try
                    {


                        // OpenSubKey returns null when the key does not exist. The next line then
                        // throws NullReferenceException, which the empty catch absorbs.
                        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Teltaza");
                        // A missing value makes int.Parse receive null (ArgumentNullException),
                        // and non-numeric text throws FormatException. Both are swallowed, so
                        // countdown stays 600.
                        countdown = int.Parse(key.GetValue("lu_cd_timer")?.ToString()?.Trim());
                    }
                    catch
                    { }
                    // The countdown label carries the same doUpdate action as the "Aggiorna
                    // adesso" button, so letting the timer run out and clicking the button set the
                    // same post action.
                    this.AddTimeoutLabel("L'aggiornamento verrà eseguito tra", countdown, "SET_POST_ACTION=" + "doUpdate", true);

                    // Same two-button layout as the choice variant, but 150 is passed instead of
                    // 100 to fit the longer caption.
                    this.AddCustomButtons(new List<(string, string, string)> { ("Chiudi", "SET_POST_ACTION=" + "nothing", string.Empty), ("Aggiorna adesso", "SET_POST_ACTION=" + "doUpdate", string.Empty) }, 150);

                    break;



                // Groups of types are handled by name prefix instead of one case per value.
                default:

                    // Enum ToString returns the member name, so a type is routed by its spelling.
                    // The branches are tested in order and the first matching prefix wins.
                    if (milleMessageType.ToString().StartsWith("MULTI_INFO_DEMO___"))
                    {
                        this.SetPageForMultiInfoDemo(milleMessageType);
                    }
                    else if (milleMessageType.ToString().StartsWith("MULTI_INFO_CERTIFICATE_SELECTION___"))
                    {
                        // Only this builder receives the parameters array; the other two get just
                        // the type.
                        this.SetPageForMultiInfoCertificateSelection(milleMessageType, parameters);
                    }
                    else if (milleMessageType.ToString().StartsWith("WIZARD_NEW_USER___"))
                    {
                        // _MaxHeight is raised before the wizard page is built.
                        this._MaxHeight = 800;
                        this.SetPageForWizardNewUser(milleMessageType);
                    }

                    // A type that matches no case and no prefix adds no controls and leaves Width
                    // unchanged.
                    break;
            }
        }
    }
}
