/*
 * Builds one page of the step-by-step wizard that sets up a new user, picking the page from the
 * message type and adding titles, labels and input controls bound to wizard actions. Values
 * entered on a page are kept in the queue of wizard actions and read back with GetEnqueuedValue on
 * later pages. The user type chosen first (T, S or C) therefore decides which fields, checks and
 * sections the following pages show. Pages also remove queued actions that no longer apply, so
 * values left from an earlier, different choice are not kept. Each page opens with a numbered
 * title and ends with AddWizardButtons, and some pages query the database or the ASSO cloud
 * helpers for regions, ASL, users, add-ons and prefilled data.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MilleMessage
{
    /// <summary>
    /// Modulo di interfaccia messaggi utente
    /// </summary>
    [Guid("411CCEEC-5E37-4ecf-9520-89986AB2BBB1")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class MilleMessage : Form, iInterface
    {
        /// <summary>
        /// Configura pagina del wizard per un nuovo utente
        /// </summary>
        private void SetPageForWizardNewUser(MilleMessageType milleMessageType, params string[] parameters)
        {
            // These locals are shared by every case and start as empty strings. Each page fills
            // only the ones it uses, so string concatenations on a page never meet a null left by
            // another case.
            string cf = string.Empty, surname = string.Empty, name = string.Empty, fullName = string.Empty, userType = string.Empty, regionFromDb = string.Empty;

            // Each case builds exactly one page. If no user type has been queued yet, userType
            // stays empty and every T, S or C test below is false; such a user then gets the
            // wording and fields meant for a type other than holder.
            switch (milleMessageType)
            {
                // This is the first page: user type, contract and collaborator rights, whose combo
                // callbacks keep the three controls consistent with each other.
                case MilleMessageType.WIZARD_NEW_USER___TIPO_UTENTE:
                    {
                        // The page number and total in the title come from _pageIndex and
                        // _pageCount, so the same title code works wherever a page sits in the
                        // sequence.
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        // Each (text, action) pair links a phrase of the label to an OPEN_URL
                        // action. Later pages use the same pattern for their help links.
                        AddLabel("Benvenuto nella procedura guidata di configurazione di un nuovo utente Millewin.", new List<(string, string)> { ("procedura guidata", "OPEN_URL=https://faq.gestionale.example/docs/wizard-nuovo-utente") }, false, false, true, false, false, false);
                        AddLabel("", false, false, true, false, false);
                        AddPageAdvancement();
                        // Reading the queued type back makes the page show a choice already made,
                        // for example when the user returns to it. The value also drives the
                        // contract default and the contract callback below.
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        // The region code is read once, here, and captured by the type callback. A
                        // later type change therefore uses this value and does not query again.
                        regionFromDb = DB_GetCurrentRegion();
                        AddLabel("TIPO DI UTENTE", false, false, true, true, true);
                        AddLabel("Scegli il tipo di utente da inserire:", false, false, true, false, false);
                        // Display names map to the stored codes T, S and C, and later pages test
                        // only those codes. The callback, however, receives the display text, so
                        // it compares against the display names.
                        AddComboBox(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente", "Tipo utente",
                            new Dictionary<string, string> { { "Titolare", "T" }, { "Sostituto", "S" }, { "Collaboratore", "C" } },
                            "", false, false, false, false,
                            (Control _, string selectedItem) =>
                            {
                                // A collaborator gets no contract, and only a holder may set the
                                // extended-rights option; every other type sees that combo
                                // disabled.
                                GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto").Enabled = !selectedItem.Equals("Collaboratore");
                                GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa").Enabled = selectedItem.Equals("Titolare");
                                if (selectedItem.Equals("Sostituto"))
                                {
                                    if (GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto") is ComboBox substituteContractComboBox)
                                    {
                                        // Region "060" selects the continuity-care contract, "090"
                                        // the other-specialisation contract, and any other region,
                                        // including an empty one, general practice. IndexOf
                                        // returns -1 when the text is not among the items, which
                                        // leaves nothing selected.
                                        string contract = regionFromDb.Equals("060") ? "Medico di Continuità Assistenziale" : regionFromDb.Equals("090") ? "Altra specializzazione" : "Medico di medicina Generale";
                                        substituteContractComboBox.SelectedIndex = substituteContractComboBox.Items.IndexOf(contract);
                                    }
                                }
                                if (selectedItem.Equals("Titolare"))
                                {
                                    if (GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto") is ComboBox holderContractComboBox)
                                    {
                                        // Switching to holder always resets the contract to
                                        // general practice, replacing any contract picked before.
                                        holderContractComboBox.SelectedIndex = holderContractComboBox.Items.IndexOf("Medico di medicina Generale");
                                    }
                                }
                                else
                                {
                                    // For every type except holder, a queued rights choice is
                                    // dropped so it is not applied to the new user.
                                    RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa");
                                }
                                if (selectedItem.Equals("Collaboratore"))
                                {
                                    // Removing the queued contract for a collaborator keeps the
                                    // disabled combo's last value out of the queued actions.
                                    RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto");
                                }
                            }, 320);
                        AddLabel("Scegli il tipo di contratto:", false, false, true, false, false);
                        // Contract display names map to three-letter codes stored as a user
                        // option. The initial selection is empty unless the queued type is S. For
                        // S, region "060" or "090" picks the same contract as the type callback,
                        // but any other region stays empty here, whereas the callback would choose
                        // general practice.
                        AddComboBox(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto", "Tipo contratto",
                            new Dictionary<string, string>
                            {
                                { "Medico di medicina Generale", "MMG" },
                                { "Pediatra di Libera Scelta", "PLS" },
                                { "Medico di Continuità Assistenziale", "MCA" },
                                { "Medico Specialista di Struttura Privata Accreditata", "MSP" },
                                { "Specialista Ambulatoriale", "MSA" },
                                { "Tirocinante o Specializzando", "MTI" },
                                { "Altra specializzazione", "MSZ" },
                                { "Nessuna convenzione SSR", "MKA" }
                            },
                            !userType.Equals("S") ? string.Empty : regionFromDb.Equals("060") ? "Medico di Continuità Assistenziale" : regionFromDb.Equals("090") ? "Altra specializzazione" : string.Empty,
                            false, false, false, false,
                            (Control thisControl, string uselessParam) =>
                            {
                                // userType was captured when the page was built, so this enabled
                                // state follows the type queued at that moment. The type combo's
                                // callback changes it when the selection changes.
                                thisControl.Enabled = userType?.Equals("C") != true;
                            }, 320);
                        // The rights combo that follows is meaningful only for holders; its
                        // enabled state is kept in step by both callbacks.
                        AddLabel("Assegna i diritti dei collaboratori:", new List<(string, string)> { ("diritti dei collaboratori", "OPEN_URL=https://faq.gestionale.example/docs/wizard-titolare#assegnare-i-diritti-dei-collaboratori") }, false, false, true, false, false, false);
                        AddComboBox(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa", "Diritti collaboratori",
                            new Dictionary<string, string> { { "Collaboratori con diritti limitati", "0" }, { "Collaboratori con diritti NON limitati", "1" } },
                            "", false, false, false, false,
                            (Control thisControl, string uselessParam) =>
                            {
                                // Unlike the contract callback, this one reads the queue each time
                                // it runs. When no type is queued yet, the null result makes ??
                                // yield true and the combo stays enabled.
                                thisControl.Enabled = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente")?.Equals("T") ?? true;
                            }, 320);
                        // The wizard buttons are added after all fields on every page.
                        AddWizardButtons();
                    }
                    break;
                // This page asks for the fiscal code and, for holders in one configuration, the
                // group code.
                case MilleMessageType.WIZARD_NEW_USER___DATI_IDENTIFICATIVI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("DATI IDENTIFICATIVI", false, false, true, true, true);
                        AddLabel("Inserisci i dati identificativi del nuovo utente:", false, false, true, false, false);
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        // Whether cloud authentication is required for the registry service
                        // decides the holder's extra check. When it is required, the holder must
                        // give a group code. When it is not, the fiscal code itself is checked on
                        // ASSO. The two flags below are never both true.
                        bool cloudAuthenticationRequired = REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA(_dataManager);
                        bool verifyFiscalCodeOnAsso = "T".Equals(userType) && !cloudAuthenticationRequired;
                        // Both operands are plain bools, so the non-short-circuit & gives the same
                        // result as && here.
                        bool askGroupCode = "T".Equals(userType) & cloudAuthenticationRequired;
                        // The code already queued when the page is built is kept, so the callback
                        // can tell whether the user has typed a different one.
                        string previousCf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        // Syntax and duplicate-in-database checks always apply. The ASSO check is
                        // added only for a holder without required cloud authentication; otherwise
                        // NONE fills the third slot.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf", "Codice fiscale (obbligatorio)", "", true, false, CharacterCasing.Upper, false, true, false, false, null, null,
                            (Control thisControl, string uselessParam) =>
                            {
                                // The current value is read from the queue, not from the control,
                                // so it reflects what the wizard has stored for ut_cf.
                                string currentCf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                                // Only a real change between two non-blank codes triggers the
                                // reset; a first entry, where previous is blank, or a cleared box
                                // keeps everything. For example, with X when the page was built
                                // and Y now, every queued action except type, contract, rights and
                                // the code itself is removed, discarding data typed or fetched for
                                // the earlier person.
                                if (!string.IsNullOrWhiteSpace(previousCf) && !string.IsNullOrWhiteSpace(currentCf) && !previousCf.Equals(currentCf))
                                {
                                    // Keys are compared through GetWizardActionKey so they match
                                    // however the queue forms its keys. ToList copies the matches
                                    // before removal, so the dictionary is not modified while it
                                    // is being enumerated.
                                    List<string> keysToRemove = _wizardEnqueuedActions.Keys
                                        .Where(i => !i.Equals(GetWizardActionKey(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente"))
                                                    && !i.Equals(GetWizardActionKey(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto"))
                                                    && !i.Equals(GetWizardActionKey(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa"))
                                                    && !i.Equals(GetWizardActionKey(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf")))
                                        .ToList();
                                    foreach (string key in keysToRemove)
                                    {
                                        RemoveWizardAction(key);
                                    }
                                }
                            },
                            new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_FISCAL_CODE_SINTAX, WizardFieldRequirement.VERIFY_DUPLICATE_FISCAL_CODE_IN_DB, verifyFiscalCodeOnAsso ? WizardFieldRequirement.VERIFY_FISCAL_CODE_ON_ASSO : WizardFieldRequirement.NONE });
                        // The group code field appears only when askGroupCode is true. It must be
                        // seven characters and pass the ASSO user check.
                        if (askGroupCode)
                        {
                            AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "userid", "Codice di Medicina di Gruppo (obbligatorio)", "", true, false, CharacterCasing.Normal, false, true, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_7, WizardFieldRequirement.VERIFY_USER_ON_ASSO });
                        }
                        else
                        {
                            // In every other case a group code queued on an earlier pass is
                            // removed. The personal data page may ask for it again when cloud
                            // authentication is not required.
                            RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "userid");
                        }
                        AddWizardButtons();
                    }
                    break;
                // This page covers the title, name, surname and birth date, prefilled from the
                // cloud for holders.
                case MilleMessageType.WIZARD_NEW_USER___DATI_ANAGRAFICI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("DATI ANAGRAFICI", false, false, true, true, true);
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        // Only holders get prefilled data, using the fiscal code and group code
                        // queued on the previous pages.
                        if ("T".Equals(userType))
                        {
                            cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                            string userId = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                            // ASSO_GetUserDataFromCloud returns a dictionary that is checked with
                            // ContainsKey. Missing keys fall back to empty strings, leaving those
                            // fields for the user to fill.
                            Dictionary<string, string> cloudUserData = ASSO_GetUserDataFromCloud(cf, userId, _dataManager);
                            surname = cloudUserData.ContainsKey("cognomeuser") ? cloudUserData["cognomeuser"] : string.Empty;
                            name = cloudUserData.ContainsKey("nomeuser") ? cloudUserData["nomeuser"] : string.Empty;
                            // The name is title-cased with the invariant culture and the surname
                            // is upper-cased. For name "abc" and surname "def" this gives "Abc
                            // DEF". With neither found the result is a single space, which the
                            // blank test on the next line treats as no name.
                            fullName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name?.ToLower() ?? string.Empty) + " " + surname?.ToUpper();
                        }
                        // A blank name falls back to a generic phrase, so the intro sentence still
                        // reads correctly.
                        string ofUser = !string.IsNullOrWhiteSpace(fullName) ? "di " + fullName : "del nuovo utente";
                        string intro = "T".Equals(userType) ? "Verifica e completa i dati anagrafici " + ofUser + "." : "Inserisci i dati anagrafici del nuovo utente.";
                        // Collaborators are pointed to a different menu path from the two doctor
                        // types. The same choice is repeated on the next pages.
                        string menuPath = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                        AddLabel(intro + Environment.NewLine + Environment.NewLine + NON_MANDATORY_FIELDS + " ''" + menuPath + "''." + Environment.NewLine + Environment.NewLine, new List<(string, string)> { (menuPath, "OPEN_URL=https://faq.gestionale.example/docs/modifica-dati") }, false, false, true, false, false, false);
                        // Only users other than collaborators get the help link on the title
                        // field; null means no links.
                        List<(string, string, int)> titleLinks = "C".Equals(userType) ? null : new List<(string, string, int)> { ("Titolo", "OPEN_URL=https://faq.gestionale.example/docs/info-titolo", 1) };
                        // The title must be shorter than eleven characters.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "qualifica", "Titolo", "", true, false, CharacterCasing.Normal, false, false, false, false, titleLinks, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_LESS_THAN_11 });
                        // Name and surname are prefilled from the cloud values for holders; for
                        // other types they start empty.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "nomeuser", "Nome (obbligatorio)", name, true, false, CharacterCasing.Normal, false, true, false, false, null, null, null, null);
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "cognomeuser", "Cognome (obbligatorio)", surname, true, false, CharacterCasing.Normal, false, true, false, false, null, null, null, null);
                        // default(DateTime) is passed as the starting value of the birth date
                        // picker.
                        AddDateTimePicker(WizardAction.SET_ATTRIBUTO_UTENTE, "nascita", "Data di nascita", default(DateTime), true, false, false, false, null);
                        AddWizardButtons();
                    }
                    break;
                // This page covers region, ASL, district, VAT number, register data and, for
                // holders, the group and activation codes.
                case MilleMessageType.WIZARD_NEW_USER___DATI_PERSONALI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("DATI PERSONALI", false, false, true, true, true);
                        // From this page on, the displayed name comes from
                        // GetNominativoFromSessionData and not from the cloud.
                        fullName = GetNominativoFromSessionData();
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        string intro = "T".Equals(userType) ? "Verifica e completa i dati personali di " + fullName + "." : "Inserisci i dati personali del nuovo utente.";
                        string menuPath = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                        AddLabel(intro + Environment.NewLine + Environment.NewLine + NON_MANDATORY_FIELDS + " ''" + menuPath + "''." + Environment.NewLine + Environment.NewLine, new List<(string, string)> { ("dati personali", "OPEN_URL=https://faq.gestionale.example/docs/info-dati"), (menuPath, "OPEN_URL=https://faq.gestionale.example/docs/modifica-dati") }, false, false, true, false, false, false);
                        // A region already stored in the database is shown by name in a box
                        // labelled non-modifiable. Otherwise the user must pick one from the same
                        // name-to-code map.
                        regionFromDb = DB_GetCurrentRegion();
                        if (!string.IsNullOrWhiteSpace(regionFromDb))
                        {
                            // First maps the stored code back to its name. It throws if the code
                            // is not a value in WIZARD_NEW_USER_REGIONS.
                            AddTextBox(WizardAction.REMEMBER_CHOICE, "regione", "Regione (non modificabile)", WIZARD_NEW_USER_REGIONS.First(i => i.Value.Equals(regionFromDb)).Key, true, false, CharacterCasing.Normal, true, true, false, false, null, null, null, null);
                        }
                        else
                        {
                            // The combo stores its choice under the same REMEMBER_CHOICE key as
                            // the read-only box, so the add-ons page reads the region from one
                            // place whichever control was shown.
                            AddComboBox(WizardAction.REMEMBER_CHOICE, "regione", "Regione (obbligatorio)", WIZARD_NEW_USER_REGIONS, string.Empty, true, false, false, true, null, 250);
                        }
                        string asl = DB_GetCurrentAsl();
                        // The ASL is prefilled from the database and must be three numeric
                        // characters.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_usl", "ASL (obbligatorio)", asl, true, false, CharacterCasing.Normal, false, true, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_3, WizardFieldRequirement.IS_NUMERIC });
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "distretto_usl", "Distretto", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_pi", "Partita IVA", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                        // Users other than collaborators get the regional code, professional
                        // register and titles. For collaborators, any such values queued earlier
                        // are removed.
                        if (!"C".Equals(userType))
                        {
                            AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "codice_regionale", "Codice regionale", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                            // The register province is upper-cased and must be two characters that
                            // are not numeric.
                            AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "provincia_iscrizione_albo", "Albo provincia", "", true, false, CharacterCasing.Upper, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.IS_NOT_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_2 });
                            AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "numero_iscrizione_albo", "Albo N° iscrizione", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                            AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_tp", "Titoli professionali", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                        }
                        else
                        {
                            RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "codice_regionale");
                            RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "provincia_iscrizione_albo");
                            RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "numero_iscrizione_albo");
                            RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_tp");
                        }
                        // These fields are for holders only. The cloud data is fetched again here
                        // so its values can prefill the group and activation codes.
                        if ("T".Equals(userType))
                        {
                            cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                            string userId = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                            Dictionary<string, string> cloudUserData = ASSO_GetUserDataFromCloud(cf, userId, _dataManager);
                            // The group code is offered here only when cloud authentication is not
                            // required. In the other case the identification page has already
                            // asked for it.
                            if (!REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA(_dataManager))
                            {
                                bool hasUserId = cloudUserData.ContainsKey("userid");
                                // A group code returned by the cloud is shown read-only and
                                // labelled so. Without one the field is editable and optional, but
                                // still checked for seven characters.
                                AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "userid", "Codice di Medicina di Gruppo" + (hasUserId ? " (non modificabile)" : ""), hasUserId ? cloudUserData["userid"] : string.Empty, true, false, CharacterCasing.Normal, hasUserId, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_7 });
                            }
                            bool hasActivationCode = cloudUserData.ContainsKey("mw_attivazione");
                            // The activation code is mandatory. A cloud value prefills it and
                            // makes the field read-only, and the label switches between the two
                            // wordings.
                            AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "mw_attivazione", "Codice attivazione (" + (hasActivationCode ? "non modificabile" : "obbligatorio") + ")", hasActivationCode ? cloudUserData["mw_attivazione"] : string.Empty, true, false, CharacterCasing.Normal, hasActivationCode, true, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_MW_ACTIVATION_CODE });
                        }
                        else
                        {
                            // Types other than holder drop both codes, so values from an earlier
                            // holder pass are not applied.
                            RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "userid");
                            RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "mw_attivazione");
                        }
                        AddWizardButtons();
                    }
                    break;
                // This page collects the address and contact details. Every field is optional but
                // carries format checks.
                case MilleMessageType.WIZARD_NEW_USER___RECAPITI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("RECAPITI", false, false, true, true, true);
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        fullName = GetNominativoFromSessionData();
                        string menuPath = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                        // MISSING_FIELDS is followed by the menu path where skipped fields can be
                        // filled in later.
                        AddLabel("Inserisci i recapiti di " + fullName + "." + Environment.NewLine + Environment.NewLine + MISSING_FIELDS + " ''" + menuPath + "''." + Environment.NewLine + Environment.NewLine, new List<(string, string)> { (menuPath, "OPEN_URL=https://faq.gestionale.example/docs/modifica-dati") }, false, false, true, false, false, false);
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "indirizzo", "Indirizzo", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "civico", "Numero civico", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, null);
                        // The city must pass the ISTAT code check. The postcode must be five
                        // digits, and the province must be two upper-cased characters that are not
                        // numeric.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "citta", "Città", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_ISTAT_CODE });
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "cap", "CAP", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.IS_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_5 });
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "provincia", "Sigla Provincia", "", true, false, CharacterCasing.Upper, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.IS_NOT_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_2 });
                        // The landline and mobile numbers use separate checks.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "telefono", "Telefono", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_PHONE_NUMBER });
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "tel_cell", "Cellulare", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_MOBILE_NUMBER });
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "email", "E-mail", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_EMAIL_ADDRESS });
                        // PEC is stored as a user option, not as a user attribute like the other
                        // contact fields.
                        AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "pec", "PEC", "", true, false, CharacterCasing.Normal, false, false, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_PEC_ADDRESS });
                        AddWizardButtons();
                    }
                    break;
                // This page chooses the existing users to associate with the new user.
                case MilleMessageType.WIZARD_NEW_USER___ASSOCIATI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("UTENTI ASSOCIATI", false, false, true, true, true);
                        fullName = GetNominativoFromSessionData();
                        cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        // Holders choose associates of every kind, while substitutes and
                        // collaborators choose only holders. An empty type falls through to the
                        // collaborator wording.
                        string intro = "T".Equals(userType)
                            ? "Scegli i titolari, sostituti e collaboratori associati di " + fullName
                            : "S".Equals(userType)
                                ? "Scegli a quali titolari " + fullName + " sarà associato come sostituto"
                                : "Scegli a quali titolari " + fullName + " sarà associato come collaboratore";
                        // Only for a holder does the note say the new user must also confirm each
                        // association.
                        string note = "T".Equals(userType)
                            ? "NB: al primo accesso a Millewin verrà chiesto a " + fullName + " e a ciascuno dei titolari selezionati di confermare (o rifiutare) l'associazione"
                            : "NB: al primo accesso a Millewin verrà chiesto a ciascuno dei titolari selezionati di confermare (o rifiutare) l'associazione";
                        AddLabel(intro + Environment.NewLine + Environment.NewLine + note, new List<(string, string)> { ("associati", "OPEN_URL=https://faq.gestionale.example/docs/diritti-associati"), ("associato", "OPEN_URL=https://faq.gestionale.example/docs/diritti-associati") }, false, false, true, false, false, false);
                        // When DB_GetUsersList(true) returns null, one no-users message is shown.
                        // An empty list instead reaches the else branch, where each section shows
                        // its own none message.
                        var users = DB_GetUsersList(true);
                        if (users == null)
                        {
                            AddLabel("Nessun altro utente presente in archivio.", false, false, true, false, false);
                            AddLabel("", false, false, true, false, false);
                        }
                        else
                        {
                            AddLabel("TITOLARI", true, true, true, false, false);
                            // The new user's own fiscal code is excluded. Users are sorted by
                            // first name ascending, then surname descending. The query is
                            // deferred, so Count and the loop each enumerate the users list.
                            var holders = users
                                .Where(u => !cf.Equals(u.CodiceFiscale) && u.Tipo.Equals(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Titolare))
                                .OrderBy(n => n.Nome)
                                .ThenByDescending(n => n.Cognome);
                            if (holders.Count() > 0)
                            {
                                // The select-all box is a REMEMBER_CHOICE entry. Its callback
                                // copies its own checked state to every checkbox in the page body
                                // whose name starts with the holder action name, so it relies on
                                // the per-holder boxes being named with that prefix.
                                AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_titolari", "Seleziona tutti", false, null, null, true, true, false, true,
                                    (Control thisControl, bool _) =>
                                    {
                                        pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_TITOLARE")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                                    });
                                foreach (var holder in holders)
                                {
                                    // The option name joins the new user's code, the holder's
                                    // IdEsa and the holder's code with '#'. For new user X, IdEsa
                                    // 12 and holder Y it is X#12#Y, and the add-ons page reads the
                                    // third part back. The label shows the title-cased name, the
                                    // upper-cased surname and the type.
                                    AddCheckBox(WizardAction.ASSOCIA_UTENTE_TITOLARE, cf + "#" + holder.IdMw.IdEsa + "#" + holder.CodiceFiscale, string.Format("{0} {1} ({2})", CultureInfo.InvariantCulture.TextInfo.ToTitleCase(holder.Nome.ToLower()), holder.Cognome?.ToUpper(), holder.Tipo), false, null, null, true, false, true, false, null);
                                }
                            }
                            else
                            {
                                AddLabel("Nessun medico titolare presente in archivio.", false, false, true, false, false);
                                AddLabel("", false, false, true, false, false);
                            }
                            // Only holders are offered substitutes and collaborators, each with
                            // its own select-all box built the same way.
                            if ("T".Equals(userType))
                            {
                                AddLabel("SOSTITUTI", true, true, true, false, false);
                                var substitutes = users
                                    .Where(u => !cf.Equals(u.CodiceFiscale) && u.Tipo.Equals(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Sostituto))
                                    .OrderBy(n => n.Nome)
                                    .ThenByDescending(n => n.Cognome);
                                if (substitutes.Count() > 0)
                                {
                                    AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_sostituti", "Seleziona tutti", false, null, null, true, true, false, true,
                                        (Control thisControl, bool _) =>
                                        {
                                            pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_SOSTITUTO")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                                        });
                                    foreach (var substitute in substitutes)
                                    {
                                        AddCheckBox(WizardAction.ASSOCIA_UTENTE_SOSTITUTO, cf + "#" + substitute.IdMw.IdEsa + "#" + substitute.CodiceFiscale, string.Format("{0} {1} ({2})", CultureInfo.InvariantCulture.TextInfo.ToTitleCase(substitute.Nome.ToLower()), substitute.Cognome?.ToUpper(), substitute.Tipo), false, null, null, true, false, true, false, null);
                                    }
                                }
                                else
                                {
                                    AddLabel("Nessun medico sostituto presente in archivio.", false, false, true, false, false);
                                    AddLabel("", false, false, true, false, false);
                                }
                                AddLabel("COLLABORATORI", true, true, true, false, false);
                                var collaborators = users
                                    .Where(u => !cf.Equals(u.CodiceFiscale) && u.Tipo.Equals(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Collaboratore))
                                    .OrderBy(n => n.Nome)
                                    .ThenByDescending(n => n.Cognome);
                                if (collaborators.Count() > 0)
                                {
                                    AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_collaboratori", "Seleziona tutti", false, null, null, true, true, false, true,
                                        (Control thisControl, bool _) =>
                                        {
                                            pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_COLLABORATORE")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                                        });
                                    foreach (var collaborator in collaborators)
                                    {
                                        AddCheckBox(WizardAction.ASSOCIA_UTENTE_COLLABORATORE, cf + "#" + collaborator.IdMw.IdEsa + "#" + collaborator.CodiceFiscale, string.Format("{0} {1} ({2})", CultureInfo.InvariantCulture.TextInfo.ToTitleCase(collaborator.Nome.ToLower()), collaborator.Cognome?.ToUpper(), collaborator.Tipo), false, null, null, true, false, true, false, null);
                                    }
                                }
                                else
                                {
                                    AddLabel("Nessun collaboratore presente in archivio.", false, false, true, false, false);
                                    AddLabel("", false, false, true, false, false);
                                }
                            }
                            else
                            {
                                // For other types, the two select-all choices and any association
                                // actions of those two kinds left from an earlier holder pass are
                                // cleared.
                                RemoveWizardAction(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_sostituti");
                                RemoveWizardAction(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_collaboratori");
                                RemoveWizardActionsOfType(new WizardAction[] { WizardAction.ASSOCIA_UTENTE_SOSTITUTO });
                                RemoveWizardActionsOfType(new WizardAction[] { WizardAction.ASSOCIA_UTENTE_COLLABORATORE });
                            }
                        }
                        AddWizardButtons();
                    }
                    break;
                // This page lists add-ons, substitute settings and the credentials the add-ons
                // need.
                case MilleMessageType.WIZARD_NEW_USER___ADDON_ATTIVI:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        // Of each seven-item tuple this page uses Item1 as the add-on key, Item2
                        // as its display name and Item5 as the expiry shown to holders.
                        var addons = new List<(string, string, string, string, string, string, string)>();
                        fullName = GetNominativoFromSessionData();
                        cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                        if ("T".Equals(userType))
                        {
                            // A holder's add-ons come from its own fiscal code.
                            addons = ASSO_GetAddonListFromCloud(cf, _dataManager);
                        }
                        else
                        {
                            // Other types collect the add-ons of every holder chosen on the
                            // associates page, so the same add-on can appear once for each holder.
                            foreach (string key in GetWizardActionsOfType(new WizardAction[] { WizardAction.ASSOCIA_UTENTE_TITOLARE }).Keys)
                            {
                                // The third '#'-separated part of each key is taken as the
                                // holder's fiscal code, matching the option name built on the
                                // associates page.
                                string holderCf = key.Split('#')[2];
                                addons.AddRange(ASSO_GetAddonListFromCloud(holderCf, _dataManager));
                            }
                        }
                        if (addons.Any())
                        {
                            // Add-ons listed in WIZARD_NEW_USER_ADDONS_TO_HIDE are dropped before
                            // both the text and the credential list are built.
                            addons = addons.Where(a => !WIZARD_NEW_USER_ADDONS_TO_HIDE.Contains(a.Item1)).ToList();
                        }
                        string addonsFound = ("T".Equals(userType) ? "Per " + fullName : "Per i titolari associati di " + fullName) + " risultano disponibili i seguenti addon di progetto:";
                        string addonsNotFound = ("T".Equals(userType) ? "Per " + fullName : "Per i titolari associati di " + fullName) + " non risultano addon di progetto.";
                        // The help link depends on the type, and an empty type gets the
                        // collaborator link.
                        string addonsUrl = "T".Equals(userType)
                            ? "https://faq.gestionale.example/docs/wizard-titolare#addon-di-progetto"
                            : "S".Equals(userType)
                                ? "https://faq.gestionale.example/docs/wizard-sostituto#addon-di-progetto"
                                : "https://faq.gestionale.example/docs/wizard-collaboratore#addon-di-progetto";
                        AddLabel("ADDON DI PROGETTO", false, false, true, true, false);
                        if (addons.Any())
                        {
                            string addonsList;
                            if ("T".Equals(userType))
                            {
                                // Holders see each add-on with its expiry. Other types see each
                                // distinct key once, keeping the first entry of each group and no
                                // expiry; for example, two holders both with key K give one line.
                                addonsList = string.Join(Environment.NewLine, addons.Select(a => " - " + a.Item2 + " (scadenza: " + a.Item5 + ")"));
                            }
                            else
                            {
                                addonsList = string.Join(Environment.NewLine, addons.GroupBy(a => a.Item1).Select(a => a.First()).Select(a => " - " + a.Item2));
                            }
                            AddLabel(addonsFound + Environment.NewLine + Environment.NewLine + addonsList, new List<(string, string)> { ("addon di progetto", "OPEN_URL=" + addonsUrl) }, false, false, true, false, false, false);
                        }
                        else
                        {
                            AddLabel(addonsNotFound, new List<(string, string)> { ("addon di progetto", "OPEN_URL=" + addonsUrl) }, false, false, true, false, false, false);
                        }
                        // Each credential tuple holds a name, a description used in the label, a
                        // help URL and a flag passed to AddCredentialsForm.
                        var credentials = new List<(string, string, string, bool)>();
                        if (!"C".Equals(userType))
                        {
                            // For every type except collaborator, this fixed entry is always
                            // listed and comes first.
                            credentials.Add(("sogei", "per i servizi MEF", "", true));
                        }
                        foreach (var addon in addons)
                        {
                            // Only add-ons with a non-blank key present in
                            // WIZARD_NEW_USER_ADDONS_WITH_CREDENTIALS contribute credentials.
                            if (!string.IsNullOrWhiteSpace(addon.Item1) && WIZARD_NEW_USER_ADDONS_WITH_CREDENTIALS.TryGetValue(addon.Item1, out var addonCredentials))
                            {
                                foreach (var addonCredential in addonCredentials)
                                {
                                    // A credential applies to every holder, to a substitute only
                                    // when Item5 is true and to a collaborator only when Item6 is
                                    // true, and never when its name is blank. For an entry with
                                    // Item5 true and Item6 false, a substitute gets it and a
                                    // collaborator does not.
                                    bool required = !string.IsNullOrWhiteSpace(addonCredential.Item1)
                                                    && ("T".Equals(userType)
                                                        || ("S".Equals(userType) && addonCredential.Item5)
                                                        || ("C".Equals(userType) && addonCredential.Item6));
                                    if (required)
                                    {
                                        var credential = (addonCredential.Item1, addonCredential.Item2, addonCredential.Item3, addonCredential.Item4);
                                        // Value tuples compare all four items, so an identical
                                        // credential coming from several add-ons or holders is
                                        // added only once.
                                        if (!credentials.Contains(credential))
                                        {
                                            credentials.Add(credential);
                                        }
                                    }
                                }
                            }
                        }
                        // Only substitutes get the smartcard question and the prescription pad
                        // option.
                        if ("S".Equals(userType))
                        {
                            AddLabel("", false, false, true, false, false);
                            AddLabel("CONFIGURAZIONE SOSTITUTO", false, false, true, true, true);
                            // A region name recorded on the personal data page is mapped back to
                            // its code; a code picked from the combo box is used as is. The lookup
                            // throws if no region was recorded.
                            // Regions without an entry in WIZARD_NEW_USER_AUTH_MODE skip the
                            // smartcard question entirely.
                            string regionChoice = GetEnqueuedValue(WizardAction.REMEMBER_CHOICE, "regione");
                            string regionCode = WIZARD_NEW_USER_REGIONS.TryGetValue(regionChoice, out string regionMapped) ? regionMapped : regionChoice;
                            if (WIZARD_NEW_USER_AUTH_MODE.TryGetValue(regionCode, out WizardNewUserAuthMode authMode))
                            {
                                string smartcardUrl = "https://faq.gestionale.example/docs/wizard-sostituto#sostituto-con-propria-smartcard";
                                AddLabel("L'invio demat e l'utilizzo dei servizi regionali è consentito SOLO a sostituti in possesso di PROPRIA smartcard." + Environment.NewLine + "Metti la spunta per indicare se " + fullName + " è in possesso di smartcard personale:", new List<(string, string)> { ("sostituti in possesso di PROPRIA smartcard", "OPEN_URL=" + smartcardUrl) }, false, false, true, false, false, false);
                                // The answer is stored as the no_credenziali user option, "0" for
                                // a personal smartcard and "1" for none. The width fills the body
                                // minus LEFT_PADDING.
                                AddRadioBox(WizardAction.SET_OPZIONE_DI_UTENTE, "no_credenziali", "smartcard personale",
                                    new Dictionary<string, string>
                                    {
                                        { fullName + " ha una smartcard PERSONALE", "0" },
                                        { fullName + " NON ha una smartcard PERSONALE   (NON sarà possibile l'invio demat e l'utilizzo dei servizi regionali)", "1" }
                                    },
                                    -1, false, true, "", false, null, pnlBody.Width - LEFT_PADDING);
                                AddLabel("--------------------------------------------------", true, true, true, false, false);
                            }
                            // This question is shown for every substitute, whatever the region.
                            AddLabel("Metti la spunta se il sostituto " + fullName + " ha il proprio ricettario:", false, false, true, false, false);
                            // The checkbox for con_ricettario is given the strings "1" and "0" as
                            // its two values.
                            AddCheckBox(WizardAction.SET_OPZIONE_DI_UTENTE, "con_ricettario", fullName + " ha il proprio ricettario", false, "1", "0", true, false, true, true, null);
                        }
                        else
                        {
                            // Types other than substitute lose the substitute section of the
                            // report and both substitute options, which may have been queued on an
                            // earlier pass.
                            RemoveWizardReport("CONFIGURAZIONE SOSTITUTO");
                            RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "no_credenziali");
                            RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "con_ricettario");
                        }
                        // Types other than holder are told the credentials must be their own, with
                        // PERSONALI inserted into the wording.
                        string personal = !"T".Equals(userType) ? "PERSONALI " : string.Empty;
                        // The header appears only when at least one credential is listed, so a
                        // collaborator with no qualifying add-ons sees neither the header nor any
                        // form.
                        if (credentials.Count > 0)
                        {
                            AddLabel("", false, false, true, false, false);
                            AddLabel("CREDENZIALI DI PROGETTO", false, false, true, true, true);
                            AddLabel("Inserisci le credenziali " + personal + "fornite a " + fullName + " per i seguenti progetti." + Environment.NewLine + Environment.NewLine + MISSING_CREDENTIALS, false, false, true, false, false);
                        }
                        foreach (var credential in credentials)
                        {
                            // A blank help URL gives an empty link action.
                            string credentialUrl = !string.IsNullOrWhiteSpace(credential.Item3) ? "OPEN_URL=" + credential.Item3 : string.Empty;
                            AddLabel("Inserisci le credenziali " + personal + "di " + fullName + " " + credential.Item2 + ":", new List<(string, string)> { (credential.Item2, credentialUrl) }, false, false, true, false, false, false);
                            // Each form is tied to the new user's fiscal code and the credential
                            // name, and Item4 is passed through as one of the form's flags.
                            AddCredentialsForm(WizardAction.SALVA_CREDENZIALI, cf, credential.Item1, false, credential.Item4, false, false, "Nome utente", "Password", "Pin", null, null, null);
                        }
                        // Credential actions queued earlier whose name is no longer in the list,
                        // for example after changing the associated holders, are removed. The name
                        // is taken as the second '#'-separated part of the option name. ToList
                        // copies the entries first, so removal happens outside the enumeration of
                        // the queue.
                        GetWizardActionsOfType(new WizardAction[] { WizardAction.SALVA_CREDENZIALI }).ToList().ForEach(a =>
                        {
                            string credentialName = GetWizardActionTypeAndOptionName(a.Key)[1].Split('#')[1];
                            if (!credentials.Select(c => c.Item1).Contains(credentialName))
                            {
                                RemoveWizardAction(WizardAction.SALVA_CREDENZIALI, credentialName);
                            }
                        });
                        AddWizardButtons();
                    }
                    break;
                // This page sets the login name and shows the provisional password to hand over.
                case MilleMessageType.WIZARD_NEW_USER___CREDENZIALI_MILLEWIN:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("CREDENZIALI MILLEWIN", false, false, true, true, true);
                        fullName = GetNominativoFromSessionData();
                        cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        AddLabel("Scegli le credenziali Millewin di " + fullName + ":", false, false, true, false, false);
                        // The login name is forced to lower case. It must be longer than three
                        // characters, have no spaces or accented letters, and not already be used
                        // in the database.
                        AddTextBox(WizardAction.CREA_UTENTE_MILLEWIN, "Millewin", "Nome utente (obbligatorio)", "", true, false, CharacterCasing.Lower, false, true, false, false, null, null, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_GREATER_THAN_3, WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES, WizardFieldRequirement.VERIFY_NOT_ACCENTED, WizardFieldRequirement.VERIFY_DUPLICATE_USERNAME_MW_IN_DB });
                        // The provisional password box is labelled non-modifiable and must be
                        // eight characters. Its callback rewrites the highlighted password in the
                        // rich text box added next.
                        AddTextBox(WizardAction.REMEMBER_CHOICE, "password_mw", "Password provvisoria (non modificabile)", "MILLEWIN", true, false, CharacterCasing.Normal, true, true, false, false, null,
                            (Control thisControl, string uselessParam) =>
                            {
                                // When no rich text box is on the page yet, the callback does
                                // nothing.
                                RichTextBox richTextBox = pnlBody.Controls.OfType<RichTextBox>().FirstOrDefault();
                                if (richTextBox != null)
                                {
                                    // The password is the last \cf1 to \cf0 span of the RTF, after
                                    // the earlier highlighted heading. Slicing from the last \cf1
                                    // up to the last \cf0 therefore isolates it, and replacing
                                    // that span with the box text keeps the notice in step with
                                    // the box.
                                    string highlighted = richTextBox.Rtf.Substring(richTextBox.Rtf.LastIndexOf("\\cf1"), richTextBox.Rtf.LastIndexOf("\\cf0") - richTextBox.Rtf.LastIndexOf("\\cf1"));
                                    richTextBox.Rtf = richTextBox.Rtf.Replace(highlighted + "\\cf0", "\\cf1 " + thisControl.Text + " \\cf0");
                                }
                            }, null, new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_8 });
                        // Colour 1 in the colour table is red, so each \cf1 span is highlighted.
                        // The password box must be added before this call, because its current
                        // text is read through GetControl to build the notice.
                        AddRichTextBox("{\\rtf1\\ansi{\\colortbl;\\red255\\green0\\blue0;} \\cf1\\b\\line \\tab\\tab\\tab\\tab \\cf1 IMPORTANTE! \\cf0 \\line \\line La password provvisoria da comunicare a " + fullName + " è: \\line \\line \\tab\\tab\\tab\\tab    \\cf1 " + GetControl(WizardAction.REMEMBER_CHOICE, "password_mw").Text + " \\cf0 \\line \\line Al primo accesso a Millewin verrà chiesto di sostituirla con la password definitiva. \\b0\\line\\line", AUTO_SCROLL_MARGIN_WIDTH, RichTextBoxScrollBars.None, 0);
                        AddWizardButtons();
                    }
                    break;
                // The last page shows a summary of the queued data before the user finishes.
                case MilleMessageType.WIZARD_NEW_USER___FINE:
                    {
                        AddTitle(string.Format("Configurazione nuovo utente ({0} di {1})", _pageIndex, _pageCount), IconType.WIZARD);
                        AddPageAdvancement();
                        AddLabel("PROCEDURA TERMINATA", false, false, true, true, false);
                        AddLabel("Dati utente inseriti correttamente.", false, false, true, false, false);
                        AddLabel("Riepilogo dati utente:", true, false, true, false, false);
                        // The report is built from what earlier pages left queued, after their
                        // removals of actions that no longer applied.
                        AddWizardReport(true, true, false, "");
                        // The label tells the user that pressing Fine creates the user with the
                        // data shown.
                        AddLabel("Fare click sul tasto ''Fine'' per creare l'utente con i dati inseriti.", false, false, true, false, false);
                        AddWizardButtons();
                    }
                    break;
            }
        }
    }
}
