/*
 * Validates the wizard's input controls against requirement tags kept as a List<string> in each
 * control's Tag, keeps a keyed store of enqueued wizard actions with a matching display report,
 * and runs immediate message actions written as "ACTION=param§param". VerifyFieldRequirements runs
 * its check groups in a fixed order, and each group runs only while goNext is still true. The
 * action store is two dictionaries sharing keys built by GetWizardActionKey:
 * _wizardEnqueuedActions holds the values to run and _wizardEnqueuedReports holds label/value
 * pairs to show. Closing the form can save the hide-this-message option, disconnect the data
 * manager and end the message-pump loop in ShowUntilDisposed.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Elvetia.Millewin.Contract;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Utility;
using static Utility.Tools;

namespace MilleMessage
{
    public partial class MilleMessage : Form
    {
        /// <summary>
        /// Check groups run in order and each one needs goNext still true, so only the first
        /// failing group's messages reach errMsg. Some groups append " - " lines and then prefix a
        /// header; others replace errMsg outright. Some groups query the database, call a remote
        /// user lookup or show a Yes/No dialog, so a call can be slow and interactive.
        /// </summary>
        private void VerifyFieldRequirements(out bool goNext, out string errMsg)
        {
            goNext = true;
            errMsg = string.Empty;

            // todos obbligatori
            if (goNext)
            {
                // Selects controls whose Tag list has an entry starting with the REQUIRED_FIELD
                // name.
                foreach (var ctrl in GetControlsWithFieldRequirement<Control>(WizardFieldRequirement.REQUIRED_FIELD))
                {
                    // A Panel holding radio buttons counts as empty when none is checked; any
                    // other control, including a Panel without radio buttons, counts as empty when
                    // its Text is null or whitespace.
                    bool isRadioButtonsPanel = ctrl is Panel pnl && pnl.Controls.OfType<RadioButton>().Any();
                    bool allUnchecked = isRadioButtonsPanel && ctrl.Controls.OfType<RadioButton>().All(rb => !rb.Checked);
                    bool emptyText = !isRadioButtonsPanel && string.IsNullOrWhiteSpace(ctrl.Text);

                    if (allUnchecked || emptyText)
                    {
                        goNext = false;

                        // The tag has the form "REQUIRED_FIELD: label", and Substring drops the
                        // length of that prefix, so "REQUIRED_FIELD: Nome" gives "Nome"; the tag
                        // must be at least as long as the prefix.
                        var lblText = GetTagsWithFieldRequirement(ctrl, WizardFieldRequirement.REQUIRED_FIELD).First();
                        errMsg += Environment.NewLine + " - " + lblText.Substring(string.Format("{0}: ", WizardFieldRequirement.REQUIRED_FIELD).Length);
                    }
                }
                // The header is added once, after every missing label has been collected.
                if (!goNext)
                    errMsg = "Valorizzare tutti i campi obbligatori:" + Environment.NewLine + errMsg;
            }

            // codice fiscale lunghezza
            if (goNext)
            {
                foreach (TextBox ctrlCf in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_FISCAL_CODE_SINTAX))
                {
                    // An empty field is skipped here, and exactly 16 characters passes. A longer
                    // value fails with a listed message. A shorter one asks the user and fails
                    // only on No, without adding any line.
                    if (ctrlCf.TextLength != 0 && ctrlCf.TextLength != 16)
                    {
                        if (ctrlCf.TextLength > 16)
                        {
                            goNext = false;
                            errMsg += Environment.NewLine + " - la lunghezza del codice fiscale non può essere maggiore di 16 caratteri";
                        }
                        else
                        {
                            if (System.Windows.Forms.DialogResult.No.Equals(TopMostMessageBox.Show("ATTENZIONE:  il codice inserito è inferiore a 16 caratteri." + Environment.NewLine + Environment.NewLine + "Proseguire comunque?", "ATTENZIONE", MessageBoxButtons.YesNo)))
                            {
                                goNext = false;
                            }
                        }
                    }
                }

                // The header is added only when some line was listed, so a No answer alone leaves
                // goNext false with an empty errMsg.
                if (!goNext && !string.IsNullOrWhiteSpace(errMsg))
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // codice fiscale presente in anagrafica remota
            if (goNext)
            {
                foreach (TextBox ctrlCf in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_DUPLICATE_FISCAL_CODE_IN_DB))
                {
                    // The user list is fetched again for each tagged control. Contains on the
                    // projected strings is an exact, case-sensitive match.
                    var lstAnagraficheDTO = DB_GetUsersList(false);
                    if (!lstAnagraficheDTO.Equals(null) && lstAnagraficheDTO.Select(u => u.CodiceFiscale).Contains(ctrlCf.Text))
                    {
                        goNext = false;
                    }
                }

                // This message replaces errMsg entirely and names no field.
                if (!goNext)
                    errMsg = "Codice fiscale già presente in archivio." + Environment.NewLine + Environment.NewLine + "Impossibile aggiungere un nuovo utente con lo stesso codice fiscale." + Environment.NewLine;
            }

            // username presente in anagrafica remota
            if (goNext)
            {
                foreach (TextBox ctrlCf in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_DUPLICATE_USERNAME_MW_IN_DB))
                {
                    var lstAnagraficheDTO = DB_GetUsersList(false);
                    // Same duplicate test as the fiscal-code group, applied to Username.
                    if (!lstAnagraficheDTO.Equals(null) && lstAnagraficheDTO.Select(u => u.Username).Contains(ctrlCf.Text))
                    {
                        goNext = false;
                    }
                }

                if (!goNext)
                    errMsg = "Nome utente già presente in archivio." + Environment.NewLine + Environment.NewLine + "Impossibile aggiungere un nuovo utente con lo stesso nome utente." + Environment.NewLine;
            }

            // ck utente su asso
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_USER_ON_ASSO))
                {
                    // The values come from enqueued SET_ATTRIBUTO_UTENTE actions, not from the
                    // tagged textbox, which only triggers the check. Missing keys become empty
                    // strings.
                    var _codiceFiscale = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                    var _userId = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                    var userAttributes = ASSO_GetUserDataFromCloud(_codiceFiscale, _userId, _dataManager);

                    // An empty result leaves goNext unchanged. A non-empty result without "ut_cf"
                    // fails, and errMsg becomes a suffix: "." or ":" followed by the "errore"
                    // text.
                    if (userAttributes.Any())
                    {
                        if (string.IsNullOrWhiteSpace(userAttributes.GetParameter("ut_cf")))
                        {
                            goNext = false;
                            errMsg = (string.IsNullOrWhiteSpace(userAttributes.GetParameter("errore")) ? "."
                                                                                                       : (":" + Environment.NewLine +
                                                                                                          Environment.NewLine +
                                                                                                          " - " + userAttributes.GetParameter("errore")));
                        }
                    }
                }

                // The suffix from the previous step closes this sentence, giving either
                // "...dell'utente." or "...dell'utente:" followed by " - <errore>".
                if (!goNext)
                    errMsg = "MMG non presente nell'anagrafica clienti Elvetia." + Environment.NewLine + Environment.NewLine + "Se i dati inseriti sono corretti, contatta l'ufficio commerciale per verificare." + Environment.NewLine + Environment.NewLine + "Impossibile procedere con l'inserimento dell'utente" + errMsg + Environment.NewLine;
            }

            // ck codice attivazione millewin
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_MW_ACTIVATION_CODE))
                {
                    // The activation code is rejected when GetCodiceAbilitazione returns null or
                    // whitespace for the entered text.
                    var codice = Utility.MilleAbilitazione.GetCodiceAbilitazione(ctrl.Text);
                    if (string.IsNullOrWhiteSpace(codice))
                    {
                        goNext = false;
                    }
                }

                if (!goNext)
                    errMsg = "Codice attivazione Millewin non valido." + Environment.NewLine + Environment.NewLine + "Il codice di attivazione inserito non è valido." + Environment.NewLine;
            }

            // lunghezza
            if (goNext)
            {
                // Uses the string overload, so any tag that starts with "VERIFY_LENGHT" matches,
                // including variants that carry a comparison and a number.
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>("VERIFY_LENGHT"))
                {
                    // Empty fields skip the length rule.
                    if (ctrl.TextLength != 0)
                    {
                        var lbl = GetTagsWithFieldRequirement(ctrl, "VERIFY_LENGHT").First();
                        // The requirement key text ends with the length after its last underscore.
                        // With "VERIFY_LENGHT_GREATER_THAN_5", n is "5" and lenght is 5. int.Parse
                        // needs that suffix to be numeric.
                        var fieldRequirement = GetFieldRequirement(lbl);
                        var check = fieldRequirement.Key.ToString();
                        var n = check.Substring(check.LastIndexOf("_") + 1);
                        var lenght = int.Parse(n);
                        if (check.Contains("_GREATER_THAN_"))
                        {
                            // The comparison is strict, so GREATER_THAN_5 needs at least 6
                            // characters, and the message shows lenght + 1.
                            if (ctrl.TextLength <= lenght)
                            {
                                goNext = false;
                                errMsg += Environment.NewLine + string.Format(" - la lunghezza del campo '{0}' deve essere di {1} caratteri o superiore", fieldRequirement.Value, lenght + 1);
                            }
                        }
                        else if (check.Contains("_LESS_THAN_"))
                        {
                            // The comparison is strict, so LESS_THAN_10 allows at most 9
                            // characters, and the message shows lenght - 1.
                            if (ctrl.TextLength >= lenght)
                            {
                                goNext = false;
                                errMsg += Environment.NewLine + string.Format(" - la lunghezza del campo '{0}' deve essere di {1} caratteri o inferiore", fieldRequirement.Value, lenght - 1);
                            }
                        }
                        else
                        {
                            // A key without a comparison needs exactly n characters.
                            if (ctrl.TextLength != lenght)
                            {
                                goNext = false;
                                errMsg += Environment.NewLine + " - la lunghezza del campo '" + fieldRequirement.Value + "' deve essere di " + n + " caratteri";
                            }
                        }
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // is_numeric
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.IS_NUMERIC))
                {
                    // int.TryParse accepts a leading sign and surrounding whitespace. Decimals and
                    // values outside the Int32 range fail. Blank fields are skipped.
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && !int.TryParse(ctrl.Text, out int tmp))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - il campo '" + GetFirstFieldRequirement(ctrl, WizardFieldRequirement.IS_NUMERIC).Value + "' deve essere numerico";
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // is_not_numeric
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.IS_NOT_NUMERIC))
                {
                    // Fails as soon as any character is a digit. Blank fields are skipped.
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && ctrl.Text.Any(char.IsDigit))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - il campo '" + GetFirstFieldRequirement(ctrl, WizardFieldRequirement.IS_NOT_NUMERIC).Value + "' deve contenere solo lettere";
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // confirm password
            if (goNext)
            {
                // Pairs each control tagged CONFIRM_PASSWORD or CONFIRM_PIN with its first
                // matching tag and its text. The tag string groups the two boxes that must match.
                var textBoxesToMatch = GetControlsWithFieldRequirement<TextBox>(
                    WizardFieldRequirement.CONFIRM_PASSWORD, WizardFieldRequirement.CONFIRM_PIN)
                    .Select(ctrl => new KeyValuePair<string, string>(GetTagsWithFieldRequirement(ctrl, WizardFieldRequirement.CONFIRM_PASSWORD, WizardFieldRequirement.CONFIRM_PIN).First(), ctrl.Text))
                    .ToList();

                var confirmTags = textBoxesToMatch.Select(kv => kv.Key).Distinct();

                foreach (var confirmTag in confirmTags)
                {
                    var pairToCompare = textBoxesToMatch.Where(kv => kv.Key.Equals(confirmTag));

                    // Only a tag shared by exactly two controls is compared. Groups of one or of
                    // three or more pass without a check.
                    if (pairToCompare.Count() == 2 && pairToCompare.ElementAt(0).Value != pairToCompare.ElementAt(1).Value)
                    {
                        goNext = false;
                        // The requirement's Key picks the password or pin wording, and its Value
                        // names the field.
                        var fieldRequirement = GetFieldRequirement(confirmTag);
                        errMsg += Environment.NewLine + (fieldRequirement.Key.Equals(WizardFieldRequirement.CONFIRM_PASSWORD)
                                                                 ? (" - la password " + fieldRequirement.Value + " deve essere ripetuta uguale")
                                                                 : (" - il pin " + fieldRequirement.Value + " deve essere ripetuto uguale"));
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // codice istat
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_ISTAT_CODE))
                {
                    if (!string.IsNullOrWhiteSpace(ctrl.Text))
                    {
                        // A null lookup result means the text is not a known municipality.
                        if (DB_GetIstatCodeFromDb(ctrl.Text) is null)
                        {
                            goNext = false;
                            errMsg += Environment.NewLine + " - '" + ctrl.Text + "' non è un comune conosciuto";
                        }
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // is_phone_number
            if (goNext)
            {
                // errorLabel and errorMessage are filled by IsValid through out and shared by all
                // four loops below.
                string errorLabel = null, errorMessage = null;
                // The errorLabel that IsValid returns becomes the listed message, lowercased.
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_PHONE_NUMBER))
                {
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && !Tools.IsValid(ctrl.Text, ContactAddressType.TELEFONO, out errorLabel, out errorMessage))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - " + errorLabel.ToLower();
                    }
                }

                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_MOBILE_NUMBER))
                {
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && !Tools.IsValid(ctrl.Text, ContactAddressType.TELEFONO_CELLULARE, out errorLabel, out errorMessage))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - " + errorLabel.ToLower();
                    }
                }

                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_EMAIL_ADDRESS))
                {
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && !Tools.IsValid(ctrl.Text, ContactAddressType.EMAIL, out errorLabel, out errorMessage))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - " + errorLabel.ToLower();
                    }
                }

                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_PEC_ADDRESS))
                {
                    if (!string.IsNullOrWhiteSpace(ctrl.Text) && !Tools.IsValid(ctrl.Text, ContactAddressType.PEC, out errorLabel, out errorMessage))
                    {
                        goNext = false;
                        // After lowercasing, "pec" is put back in upper case.
                        errMsg += Environment.NewLine + " - " + errorLabel.ToLower().Replace("pec", "PEC");
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // white spaces
            if (goNext)
            {
                foreach (TextBox ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES))
                {
                    // Only spaces and tabs are tested. Newlines and other whitespace pass.
                    if ((ctrl).Text.Replace(" ", "").Replace("\t", "") != ctrl.Text)
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - il campo '" + GetFirstFieldRequirement((Control)ctrl, WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES).Value + "' non può contenere spazi";
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // is_not_accented
            if (goNext)
            {
                foreach (Control ctrl in GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_NOT_ACCENTED))
                {
                    // FormD decomposition splits an accented letter into a base letter and a
                    // combining mark, for example "è" becomes "e" + U+0300, and \p{M} matches any
                    // such mark.
                    if (Regex.IsMatch((ctrl.Text.Normalize(NormalizationForm.FormD)), @"\p{M}"))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + " - il campo '" + GetFirstFieldRequirement(ctrl, WizardFieldRequirement.VERIFY_NOT_ACCENTED).Value + "' non può contenere lettere accentate";
                    }
                }

                if (!goNext)
                    errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }
        }

        /// <summary>
        /// Stores the bottom edge (Top + Height) and the left position, sets DialogResult to No and
        /// closes, which runs the FormClosed handler.
        /// </summary>
        private void btnPrevious_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            _Bottom = Top + Height;
            _Left = Left;
            this.DialogResult = DialogResult.No;
            Close();
        }

        /// <summary>
        /// Clearing _waitForFirstClick ends the DoEvents loop in ShowUntilDisposed. The option is
        /// saved only when the checkbox is both visible and checked.
        /// </summary>
        private void MilleMessage_FormClosed(object sender, FormClosedEventArgs e)
        {
            _waitForFirstClick = false;

            if (chkHideThisMessage.Visible && chkHideThisMessage.Checked)
            {
                DB_SetOpzione(TipoOpzione.GENERICA, _mwOptionHideThisMessage, "true");
            }

            if (this._isDataManagerToDisconnectOnClose)
            {
                DB_Disconnetti();
            }
        }

        /// <summary>
        /// Hides Form.Show rather than overriding it, so TopMost is cleared only when Show is
        /// called through a MilleMessage reference.
        /// </summary>
        public void Show()
        {
            TopMost = false;
            base.Show();
        }

        /// <summary>
        /// Shows the form modelessly and pumps messages until _waitForFirstClick turns false, for
        /// example when FormClosed runs, then disables btnOk.
        /// </summary>
        public void ShowUntilDisposed(string btnText)
        {
            _waitForFirstClick = true;
            btnOk.AutoSize = true;
            btnOk.Text = btnText;
            TopMost = false;
            base.Show();
            do
            {
                Application.DoEvents();
            } while (_waitForFirstClick);
            btnOk.Enabled = false;
        }

        private void ExecImmediateAction(string requestedAction)
        {
            ExecImmediateAction<object>(requestedAction);
        }

        private T ExecImmediateAction<T>(string requestedAction)
        {
            // The input must contain "=". Only the text between the first and second "=" is split
            // on '§' into parameters, so a parameter must not contain "=".
            var actionAndParams = requestedAction.Split(new[] { '=' });
            var mA = actionAndParams[0];
            var prs = actionAndParams[1].Split(new[] { '§' });

            // Action names are matched against MessageAction by Enum.TryParse, and an unknown name
            // throws.
            if (Enum.TryParse(mA, out MessageAction actionType))
                return ExecImmediateAction<T>(actionType, prs);
            else
                throw new Exception($"MessageAction {actionType} non definita.");
        }

        /// <summary>
        /// Returns default(T) for every action except EXEC_DB_QUERY.
        /// </summary>
        private T ExecImmediateAction<T>(MessageAction actionType, string[] actionParameters)
        {
            T res = default;
            // Rebuilds the "ACTION=p1§p2" text, using an empty parameter part when
            // actionParameters is null, so it can be stored as a post action.
            var actionStr = $"{actionType}{'='}{(actionParameters != null ? string.Join($"{'§'}", actionParameters) : string.Empty)}";
            switch (actionType)
            {
                case MessageAction.OPEN_URL:
                    Process.Start(actionParameters[0]);
                    break;

                case MessageAction.OPEN_MW_FORM:
                    // When the modal window request cannot be added to the database, the whole
                    // action text is kept in _eventualPostAction.
                    if (!DB_AddMessaggioAzioneVisualModal($"messaggio_o_azione=azione"
                                                                         , $"id_per_mittente=apri_finestra"
                                                                         , $"sub_id_per_mittente={actionParameters[0]}"))
                    {
                        _eventualPostAction = actionStr;
                    }
                    break;

                case MessageAction.SET_POST_ACTION:
                    // Stores only the part after "SET_POST_ACTION=", that is, the parameters
                    // joined with '§'.
                    _eventualPostAction = actionStr.Substring("SET_POST_ACTION=".Length);
                    break;

                case MessageAction.EXEC_DB_QUERY:
                    if (DB_ExecuteSelect(actionParameters[0], out List<string> list))
                    {
                        // T must be List<string> or a type it can be cast to, or the cast throws
                        // InvalidCastException. A failed query throws instead of returning.
                        res = (T)(object)list;
                    }
                    else
                    {
                        throw new Exception("Connessione al db non effettuata.");
                    }
                    break;
            }
            return res;
        }

        #region Wizard actions manager

        /// <summary>
        /// Builds the shared dictionary key: the enum name, ENQUEUED_ACTION_NAME_SEPARATOR, then
        /// the option name, for example SET_ATTRIBUTO_UTENTE, separator, "ut_cf".
        /// </summary>
        internal static string GetWizardActionKey(WizardAction actionType, string optionName)
        {
            return string.Format("{0}{1}{2}", actionType, ENQUEUED_ACTION_NAME_SEPARATOR, optionName);
        }

        internal static string[] GetWizardActionTypeAndOptionName(string actionKey)
        {
            // Inverse of GetWizardActionKey: index 0 is the type name and index 1 the option name,
            // as long as the option name does not contain the separator.
            return actionKey.Split(new[] { ENQUEUED_ACTION_NAME_SEPARATOR }, StringSplitOptions.None);
        }

        private Dictionary<string, string> GetWizardActionsOfType(params WizardAction[] actionTypes)
        {
            // Matching is by key prefix on the enum name, so a type whose name starts with another
            // requested type's name is selected too.
            return _wizardEnqueuedActions.Where(
                a => { foreach (var at in actionTypes) { if (a.Key.StartsWith(at.ToString())) return true; } return false; }
            ).ToDictionary(a => a.Key, a => a.Value);
        }

        /// <summary>
        /// optionValue and valueToShow must not be null because both are trimmed. The action is
        /// stored or removed, and the report line is updated to match.
        /// </summary>
        private void AddOrUpdateWizardAction(WizardAction actionType, string optionName, string optionValue, string nameToShow, string valueToShow, bool execEvenIfValueIsEmptyOrFalse)
        {
            const string sep = "§";
            var realMwOpzionKey = GetWizardActionKey(actionType, optionName);
            optionValue = optionValue.Trim();
            valueToShow = valueToShow.Trim();

            // quando si tratta di credenziali, non si esegue se il certificato (campo 0) è vuoto...
            var hack_actionToExecWithEmptyValue = actionType.Equals(WizardAction.SALVA_CREDENZIALI)
                                                  && (string.IsNullOrWhiteSpace(optionValue.Split(new[] { sep }, StringSplitOptions.None).ElementAtOrDefault(0))

                                                    // ..o se tutti gli altri campi sono vuoti
                                                    || !optionValue.Split(new[] { sep }, StringSplitOptions.None).Skip(1)
                                                    .Any(part => !string.IsNullOrWhiteSpace(part)));

            // For SALVA_CREDENZIALI the value is split on "§" and field 0 is the certificate.
            // "§user§pwd" has a blank certificate and "cert§§" has only blank fields after it, so
            // both count as not to execute, the same as an empty value or "false".
            bool dontExec = string.IsNullOrWhiteSpace(optionValue) || optionValue.Equals("false", StringComparison.InvariantCultureIgnoreCase) || hack_actionToExecWithEmptyValue;
            // execEvenIfValueIsEmptyOrFalse forces the value to be stored even when it would
            // otherwise be skipped.
            var execEvenIfValueIsEmpty = !dontExec || execEvenIfValueIsEmptyOrFalse;

            if (execEvenIfValueIsEmpty)
                _wizardEnqueuedActions[realMwOpzionKey] = optionValue;
            else
                _wizardEnqueuedActions.Remove(realMwOpzionKey);

            // Only REMEMBER_CHOICE actions whose option name contains "check" leave the report
            // untouched. All other actions update the report even when the action was removed,
            // showing a WZD_DONTEXEC placeholder instead of the value.
            if (!actionType.Equals(WizardAction.REMEMBER_CHOICE) || !optionName.Contains("check"))
            {
                // tutti gli elementi di salvataggio delle credenziali sono obbligatori
                if (hack_actionToExecWithEmptyValue)
                    valueToShow = execEvenIfValueIsEmptyOrFalse ? valueToShow : WZD_DONTEXEC_EMPTY_CRED;

                else if (string.IsNullOrWhiteSpace(optionValue))
                    valueToShow = execEvenIfValueIsEmptyOrFalse ? valueToShow : WZD_DONTEXEC_EMPTY;

                else if (optionValue.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                    valueToShow = execEvenIfValueIsEmptyOrFalse ? valueToShow : WZD_DONTEXEC_FALSE;

                // The " (obbligatorio)" and " (non modificabile)" suffixes are removed from the
                // label before it is shown.
                _wizardEnqueuedReports[realMwOpzionKey] = new KeyValuePair<string, string>(nameToShow
                                                                                            .Replace(" (obbligatorio)", string.Empty)
                                                                                            .Replace(" (non modificabile)", string.Empty) ?? "", valueToShow);
            }
        }

        private void RemoveWizardAction(WizardAction actionType, string optionName)
        {
            var actionKey = GetWizardActionKey(actionType, optionName);
            RemoveWizardAction(actionKey);
        }

        private void RemoveWizardAction(string actionKey)
        {
            // The report entry is kept with its label, and only its value becomes
            // "ACTION_DISABLED".
            _wizardEnqueuedActions.Remove(actionKey);
            RemoveWizardReport(actionKey);
        }

        private void RemoveWizardActionsOfType(params WizardAction[] actionTypes)
        {
            // Splits each matching key back into type and option name, then removes it through the
            // two-argument overload, which rebuilds the same key.
            GetWizardActionsOfType(actionTypes).ToList().ForEach(
                a => RemoveWizardAction((WizardAction)Enum.Parse(typeof(WizardAction), GetWizardActionTypeAndOptionName(a.Key)[0]), GetWizardActionTypeAndOptionName(a.Key)[1]));
        }

        private void RemoveAllWizardActions()
        {
            // Unlike RemoveWizardAction, this clears the reports as well instead of marking them
            // disabled.
            _wizardEnqueuedActions.Clear();
            _wizardEnqueuedReports.Clear();
        }

        private void RemoveWizardReport(string actionKey)
        {
            if (_wizardEnqueuedReports.ContainsKey(actionKey))
                _wizardEnqueuedReports[actionKey] = new KeyValuePair<string, string>(_wizardEnqueuedReports[actionKey].Key, $"ACTION_DISABLED");
        }

        private string GetEnqueuedValue(WizardAction actionType, string optionName)
        {
            return GetEnqueuedValue(GetWizardActionKey(actionType, optionName));
        }

        private string GetEnqueuedValue(string actionKey)
        {
            // A missing key gives null, and callers turn it into an empty string with ??.
            _wizardEnqueuedActions.TryGetValue(actionKey, out string val);
            return val;
        }

        private Control GetControl(WizardAction actionType, string optionName)
        {
            return GetControl(GetWizardActionKey(actionType, optionName));
        }

        private Control GetControl(string actionKey)
        {
            // Searches only the direct children of pnlBody. When nothing matches, a new disabled
            // Control outside any container is returned, so callers can read Enabled or Text
            // without a null check.
            return pnlBody.Controls.Find(actionKey, false).FirstOrDefault() ?? new Control() { Enabled = false };
        }

        /// <summary>
        /// Controls whose Tag is not a List&lt;string&gt; are ignored. Matching is by prefix, so
        /// one base name finds all tags that extend it.
        /// </summary>
        private List<T> GetControlsWithFieldRequirement<T>(string requirementType) where T : Control
        {
            var controls = pnlBody.Controls
                .OfType<T>()
                .Where(c => c.Tag is List<string> tags
                            && tags.Any(tl => tl.StartsWith($"{requirementType}")))
                .ToList();
            return controls;
        }

        private List<T> GetControlsWithFieldRequirement<T>(params WizardFieldRequirement[] requirementTypes) where T : Control
        {
            // Results are concatenated per requirement type, so a control carrying two requested
            // types appears twice.
            var controls = new List<T>();
            foreach (var requirementType in requirementTypes)
            {
                controls.AddRange(pnlBody.Controls
                                    .OfType<T>()
                                    .Where(c => c.Tag is List<string> tags
                                                && tags.Any(tl => tl.StartsWith($"{requirementType}")))
                                    .ToList());
            }
            return controls;
        }

        private List<string> GetTagsWithFieldRequirement(Control control, string requirementType)
        {
            // Casts Tag directly, so it must only receive controls already filtered to have a
            // List<string> Tag.
            return ((List<string>)control.Tag).Where(tl => tl.StartsWith($"{requirementType}")).ToList();
        }

        private List<string> GetTagsWithFieldRequirement(Control control, params WizardFieldRequirement[] requirementTypes)
        {
            var tags = new List<string>();
            foreach (var requirementType in requirementTypes)
            {
                // Tags come in the order of requirementTypes, so First() in the confirm check
                // prefers a CONFIRM_PASSWORD tag over a CONFIRM_PIN tag.
                tags.AddRange(((List<string>)control.Tag).Where(tl => tl.StartsWith($"{requirementType}")));
            }
            return tags;
        }

        #endregion Wizard actions manager
    }
}
