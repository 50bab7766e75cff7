/*
 * Builds the input rows of a wizard page on pnlBody and wires them to the queue of wizard actions.
 * Each Add* method stacks its label and control under the previous row through the shared
 * _nextControlTop and _nextControlTab counters, so the order of calls sets both the layout and the
 * tab order. Starting values are read from _wizardEnqueuedActions under the key from
 * GetWizardActionKey, and each change or enable toggle goes back through AddOrUpdateWizardAction
 * or RemoveWizardAction. The report builder turns _wizardEnqueuedReports into RTF text. The button
 * setups and the click handlers close the form with a DialogResult that tells the caller how the
 * page ended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Text;

namespace MilleMessage
{
    public partial class MilleMessage : System.Windows.Forms.Form
    {
        #region basic controls
        /// <summary>
        /// Shows the dictionary keys as the list items and queues the matching value. The starting
        /// selection is the queued value if there is one, else defaultValue matched against the
        /// values, then against the keys, else item 0. For example, with {"Yes":"Y","No":"N"},
        /// nothing queued and defaultValue "N", the index is 1.
        /// </summary>
        private void AddComboBox(
            WizardAction actionType, string optionName, string label, Dictionary<string, string> optionValues,
            string defaultValue = "",
            bool showLabel = true, bool bold = false, bool execActionEvenIfFieldEmpty = false, bool isRequired = false,
            Action<Control, string> OnSelectedIndexChanged = null,
            int width = 250
        )
        {
            // optionKey is used both as the control's Name and as the lookup key into
            // _wizardEnqueuedActions.
            string optionKey = GetWizardActionKey(actionType, optionName);
            int labelWidth = 0;
            if (showLabel)
            {
                // Fixing the minimum and maximum width at 200 while AutoSize is on lets the label
                // grow only in height, so every input column starts at the same x.
                System.Windows.Forms.Label thisLabel = new System.Windows.Forms.Label { BackColor = pnlBody.BackColor, Text = label + ":", Font = bold ? new Font(this.Font, FontStyle.Bold) : this.Font, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Location = new System.Drawing.Point(0, _nextControlTop), Padding = new Padding(0, 0, 0, 0), MinimumSize = new Size(200, 0), MaximumSize = new Size(200, 0), AutoSize = true };

                pnlBody.Controls.Add(thisLabel);
                // The input starts just right of the label plus spacing; with no label, labelWidth
                // stays 0 and the list sits at the left edge.
                labelWidth = thisLabel.Left + thisLabel.Width + CONTROL_SPACING;
            }


            // Required lists switch to OwnerDrawFixed so that the DrawItem handler below paints
            // their items over the aquamarine background.
            System.Windows.Forms.ComboBox thisControl = new System.Windows.Forms.ComboBox()
            {
                TabIndex = _nextControlTab++,
                Name = optionKey,
                Location = new System.Drawing.Point(labelWidth, _nextControlTop),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = width,
                DrawMode = isRequired ? DrawMode.OwnerDrawFixed : DrawMode.Normal,
                BackColor = isRequired ? Color.Aquamarine : pnlBody.BackColor
            };
            // Items are added in dictionary enumeration order, and the code later maps
            // SelectedIndex back with ElementAt, which depends on that same order.
            foreach (string key in optionValues.Keys)
            {
                thisControl.Items.Add(key);
            }
            _wizardEnqueuedActions.TryGetValue(optionKey, out string value);
            // IndexOf returns -1 when a queued value is not among the values. For example, a
            // queued "X" against values {"Y","N"} gives -1, which the next line turns into 0.
            int index = !string.IsNullOrWhiteSpace(value) ? optionValues.Values.ToList().IndexOf(value) : optionValues.Values.ToList().Contains(defaultValue) ? optionValues.Values.ToList().IndexOf(defaultValue) : optionValues.Keys.Contains(defaultValue) ? optionValues.Keys.ToList().IndexOf(defaultValue) : 0;
            // optionValues needs at least one entry, because index 0 and ElementAt(0) are used as
            // the fallback.
            thisControl.SelectedIndex = index >= 0 ? index : 0;

            // Setting SelectedIndex above happens before the change handler is attached, so the
            // starting choice is queued here explicitly. The dictionary value is stored and the
            // key is the text shown.
            AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionEvenIfFieldEmpty);
            
            // The callback receives the selected key, whereas AddRadioBox passes its callback the
            // option value.
            thisControl.SelectedIndexChanged += (sender, e) =>
            {
                if (thisControl.SelectedItem != null)
                {
                    AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionEvenIfFieldEmpty);
                    OnSelectedIndexChanged?.Invoke(thisControl, optionValues.ElementAt(thisControl.SelectedIndex).Key);
                }
            };
            // Disabling the list removes its queued action, and re-enabling it queues the current
            // selection again.
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionEvenIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };
            // Called once both handlers are attached, so a list that its callback disables at once
            // drops the action just recorded.
            OnSelectedIndexChanged?.Invoke(thisControl, optionValues.ElementAt(thisControl.SelectedIndex).Key);

            pnlBody.Controls.Add(thisControl);
            // This handler only runs for lists in OwnerDrawFixed mode, that is, required ones.
            thisControl.DrawItem += (sender, e) =>
            {
                // An index of -1 means there is no item to paint, so only the background and the
                // focus rectangle are drawn.
                int itemIndex = e.Index >= 0 ? e.Index : -1;
                // Selected rows use the system highlight text brush; other rows use the list's own
                // ForeColor.
                Brush foreColor = ((e.State & DrawItemState.Selected) > 0) ? SystemBrushes.HighlightText : new SolidBrush(thisControl.ForeColor);
                e.DrawBackground();
                if (itemIndex != -1) e.Graphics.DrawString(thisControl.Items[itemIndex].ToString(), e.Font, foreColor, e.Bounds, StringFormat.GenericDefault);
                e.DrawFocusRectangle();
            };

            // Only the list's height moves the row cursor down, so a label that wraps taller than
            // the list extends into the next row.
            _nextControlTop += thisControl.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// Builds a bordered panel with one radio button per entry, where Text is the key and Tag
        /// holds the value. An optional title label sits above the panel. Only a radio that becomes
        /// checked queues its value.
        /// </summary>
        private void AddRadioBox(
            WizardAction actionType, string optionName, string label, Dictionary<string, string> optionValues, int defaultIndex = -1,
            bool execActionEvenIfRadioNotChecked = false, bool isRequired = false,
            string optionalTitle = "", bool boldTitle = false,
            Action<Control, string> OnSelectedIndexChanged = null,
            int width = -1
        )
        {
            string optionKey = GetWizardActionKey(actionType, optionName);

            // The panel is indented 15 px; this variable is reused after the panel is built as the
            // inner padding of the radios.
            int panelHorizontalPadding = 15;
            // A width of zero or less falls back to 400.
            width = width <= 0 ? 400 : width;
            int locationX = 0;

            if (!string.IsNullOrWhiteSpace(optionalTitle))
            {
                // The title is indented by 30 px and shrinks by the same amount. With width 400,
                // it sits at x=30 and is 370 px wide.
                System.Windows.Forms.Label thisLabel = new System.Windows.Forms.Label { BackColor = pnlBody.BackColor, Text = optionalTitle ?? "", Font = boldTitle ? new Font(this.Font, FontStyle.Bold) : this.Font, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Location = new System.Drawing.Point(panelHorizontalPadding + 15, _nextControlTop), Padding = new Padding(0, 0, 0, 0), MinimumSize = new Size(width - panelHorizontalPadding - 15, 0), MaximumSize = new Size(width - panelHorizontalPadding - 15, 0), AutoSize = true };
                pnlBody.Controls.Add(thisLabel);
                _nextControlTop += thisLabel.Height;
            }

            // The required marker goes into the panel's Tag as a list of strings, the same shape
            // the other builders use.
            List<string> tagList = new List<string>();
            if (isRequired) tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {label}");

            // The panel is width minus 15 wide, so 385 px for the default width.
            System.Windows.Forms.Panel thisControl = new System.Windows.Forms.Panel()
            {
                TabIndex = _nextControlTab++,
                Name = optionKey,
                Location = new System.Drawing.Point(locationX + panelHorizontalPadding, _nextControlTop),
                Width = width - panelHorizontalPadding,
                BackColor = isRequired ? Color.Aquamarine : pnlBody.BackColor,
                BorderStyle = BorderStyle.FixedSingle,
                Tag = tagList
            };
            // From here on the padding is CONTROL_SPACING, which insets each radio on both sides
            // inside the panel.
            panelHorizontalPadding = CONTROL_SPACING;

            int locationY = 0;
            // Each radio's minimum and maximum height are both 50, so each one adds 50 to
            // locationY. Three options give 150, and the panel becomes 165 tall.
            foreach (KeyValuePair<string, string> radioOption in optionValues)
            {
                var radio = new RadioButton()
                {
                    Text = radioOption.Key,
                    Tag = radioOption.Value,
                    Location = new System.Drawing.Point(panelHorizontalPadding, locationY),
                    MinimumSize = new Size(thisControl.Width - (panelHorizontalPadding * 2), 50),
                    MaximumSize = new Size(thisControl.Width - (panelHorizontalPadding * 2), 50),
                    AutoSize = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true
                };
                // Unchecking the previous radio is ignored; the newly checked one fires its own
                // event. That event queues the value, shows the key, and passes the value to the
                // callback.
                radio.CheckedChanged += (sender, e) => {
                    if (radio.Checked)
                    {
                        AddOrUpdateWizardAction(actionType, optionName, radio.Tag.ToString(), label, radio.Text, execActionEvenIfRadioNotChecked);
                        OnSelectedIndexChanged?.Invoke(thisControl, radio.Tag.ToString());
                    }
                };
                thisControl.Controls.Add(radio);
                locationY += radio.Height;
            }
            thisControl.Height = locationY + 15;


            // The starting value is the queued value, else the value at defaultIndex, but only
            // when defaultIndex is between 1 and Count-1. Otherwise it is empty.
            _wizardEnqueuedActions.TryGetValue(optionKey, out string initialCheckedValue);
            initialCheckedValue = !string.IsNullOrWhiteSpace(initialCheckedValue) ? initialCheckedValue :
                                  (defaultIndex > 0) && (defaultIndex < optionValues.Count) ? optionValues.ElementAt(defaultIndex).Value : string.Empty;
            string checkedText = string.Empty;
            if (!string.IsNullOrWhiteSpace(initialCheckedValue))
            {
                // Radios are matched on their Tag value, ignoring case.
                var thisRadio = thisControl.Controls.OfType<RadioButton>().FirstOrDefault(x => initialCheckedValue.Equals(x.Tag.ToString(), StringComparison.InvariantCultureIgnoreCase));
                if (thisRadio != null)
                {
                    // Setting Checked raises CheckedChanged, so the handler above queues the
                    // action and calls the callback at this point.
                    thisRadio.Checked = true;
                    checkedText = thisRadio.Text;
                }
            }
            // When no radio is checked, an empty value is queued, with the first option's key as
            // the label and "N.D." as the shown text.
            if (string.IsNullOrWhiteSpace(checkedText))
            {
                AddOrUpdateWizardAction(actionType, optionName, string.Empty, optionValues.First().Key, "N.D.", execActionEvenIfRadioNotChecked);
            }
            // The callback gets the starting value even when no radio matched it, so it may run a
            // second time after the one from the Checked assignment.
            OnSelectedIndexChanged?.Invoke(thisControl, initialCheckedValue);

            pnlBody.Controls.Add(thisControl);

            _nextControlTop += thisControl.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// Adds a date picker with a checkbox, where unchecked means no date. Dates are queued as
        /// yyyy-MM-dd in the invariant culture, and the empty string stands for unchecked.
        /// </summary>
        private void AddDateTimePicker(
            WizardAction actionType, string optionName, string label, DateTime defaultValue = default,
            bool showLabel = true, bool bold = false, bool execActionEvenIfFieldEmpty = false, bool isRequired = false,
            Action<Control,string> OnValueChanged = null
        )
        {
            string optionKey = GetWizardActionKey(actionType, optionName);

            int labelWidth = 0;
            if (showLabel)
            {
                System.Windows.Forms.Label thisLabel = new System.Windows.Forms.Label { BackColor = pnlBody.BackColor, Text = label + ":", Font = bold ? new Font(this.Font, FontStyle.Bold) : this.Font, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Location = new System.Drawing.Point(0, _nextControlTop), Padding = new Padding(0, 0, 0, 0), MinimumSize = new Size(200, 0), MaximumSize = new Size(200, 0), AutoSize = true };
                pnlBody.Controls.Add(thisLabel);
                labelWidth = thisLabel.Left + thisLabel.Width + CONTROL_SPACING;
            }

            List<string> tagList = new List<string>();
            // The required tag drops the " (obbligatorio)" suffix by cutting its length from the
            // end of the label, so the suffix is expected to be the label's last part.
            if (isRequired) tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {(label.Contains(" (obbligatorio)") ? label.Substring(0, label.Length - @" (obbligatorio)".Length) : label)}");

            // ShowCheckBox with Checked false makes the picker start with no date selected.
            System.Windows.Forms.DateTimePicker thisControl = new System.Windows.Forms.DateTimePicker()
            {
                TabIndex = _nextControlTab++,
                Name = optionKey,
                Location = new System.Drawing.Point(labelWidth, _nextControlTop),
                Width = 130,
                BackColor = isRequired ? Color.Aquamarine : pnlBody.BackColor,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd-MM-yyyy",
                ShowCheckBox = true,
                Checked = false,
                Tag = tagList
            };
            string value = string.Empty;
            _wizardEnqueuedActions.TryGetValue(optionKey, out string savedValue);
            // A queued string is parsed with DateTime.TryParse in the current culture. Otherwise
            // defaultValue is used if it is not before MinDateTime. The omitted default, year 1,
            // is earlier than that, so it yields MinDateTime.
            var initialDateToSelect = DateTime.TryParse(savedValue, out DateTime savedDateValue) ? savedDateValue : defaultValue >= DateTimePicker.MinDateTime ? defaultValue : DateTimePicker.MinDateTime;
            // MinDateTime serves as the no-date marker, so the picker stays unchecked in that
            // case.
            if (initialDateToSelect != DateTimePicker.MinDateTime)
            {
                thisControl.Value = initialDateToSelect;
                thisControl.Checked = true;
            }

            // A single-space custom format makes an unchecked picker show blank text instead of a
            // stale date.
            thisControl.CustomFormat = thisControl.Checked ? "dd-MM-yyyy" : " ";
            value = thisControl.Checked ? thisControl.Value.ToString(@"yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            // The same yyyy-MM-dd string is both stored and shown in the report.
            AddOrUpdateWizardAction(actionType, optionName, value, label, value, execActionEvenIfFieldEmpty);
            OnValueChanged?.Invoke(thisControl, value);
            // Each value change reapplies the blank or date format, queues the new string, and
            // notifies the callback.
            thisControl.ValueChanged += (sender, e) =>
            {
                thisControl.CustomFormat = thisControl.Checked ? "dd-MM-yyyy" : " ";
                string newValue = thisControl.Checked ? thisControl.Value.ToString(@"yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                AddOrUpdateWizardAction(actionType, optionName, newValue, label, newValue, execActionEvenIfFieldEmpty);
                OnValueChanged?.Invoke(thisControl, newValue);
            };
            // Disabling the picker drops its queued action.
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    // Queued again as the other paths store it: yyyy-MM-dd, or empty when unchecked.
                    string enabledValue = thisControl.Checked ? thisControl.Value.ToString(@"yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                    AddOrUpdateWizardAction(actionType, optionName, enabledValue, label, enabledValue, execActionEvenIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };

            pnlBody.Controls.Add(thisControl);

            _nextControlTop += thisControl.Height + CONTROL_SPACING;
        }
        #endregion basic controls

        #region complex controls

        /// <summary>
        /// Builds one text box per credential field, all sharing a single action key. The queued
        /// value is every box's text joined with "§" in the order of fieldNames. Optional repeat
        /// fields create matching password and pin pairs, which are marked in the Tag lists.
        /// </summary>
        private void AddCredentialsForm(
            WizardAction actionType, string userCf, string idCredenziali,
            bool isRequired, bool isPinRequired, bool confirmPassword,
            bool execActionEvenIfFieldEmpty=false,
            string labelForUsername = "Nome utente", string labelForPassword = "Password", string labelForPin = "Pin",
            WizardFieldRequirement[] fieldRequirementsForUsername = null,
            WizardFieldRequirement[] fieldRequirementsForPassword = null,
            WizardFieldRequirement[] fieldRequirementsForPin = null
        )
        {
            // Joining userCf and idCredenziali with "#" gives each user and credential pair its
            // own action.
            string optionName = $"{userCf}#{idCredenziali}";
            string actionKey = GetWizardActionKey(actionType, optionName);
            // The order here drives both the layout and each field's slot in the "§"-joined value.
            // For example, with both confirmPassword and isPinRequired set, there are five fields
            // and "Pin" is slot 3.
            List<string> fieldNames = new List<string>() { "Nome utente", "Password" };
            if (confirmPassword) fieldNames.Add("Ripeti password");
            if (isPinRequired)
            {
                fieldNames.Add("Pin");
                if (confirmPassword) fieldNames.Add("Ripeti pin");
            }

            foreach (string fieldName in fieldNames)
            {
                // The three base fields use the caller's labels; the repeat fields show their own
                // names.
                var addendum = "Nome utente".Equals(fieldName) ? labelForUsername : "Password".Equals(fieldName) ? labelForPassword : "Pin".Equals(fieldName) ? labelForPin : fieldName;
                var lab = new System.Windows.Forms.Label { BackColor = pnlBody.BackColor, Text = $"{addendum}{(isRequired ? " (obbligatorio)" : string.Empty)}:", TextAlign = System.Drawing.ContentAlignment.MiddleRight, Location = new System.Drawing.Point(0, _nextControlTop), Padding = new Padding(0, 0, 0, 0), MinimumSize = new Size(200, 0), MaximumSize = new Size(200, 0), AutoSize = true };
                // Both base and repeat password and pin fields are masked with '*'.
                var isPassword = new string[] { "Password", "Pin", "Ripeti password", "Ripeti pin" }.Contains(fieldName);

                var tagList = new List<string>();

                // The confirm markers go on both members of a pair with the same idCredenziali, so
                // the two can be found and compared together.
                if (isRequired) tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {fieldName} {idCredenziali}");
                if (confirmPassword && new string[] { "Password", "Ripeti password" }.Contains(fieldName)) tagList.Add($"{WizardFieldRequirement.CONFIRM_PASSWORD}: {idCredenziali}");
                if (confirmPassword && new string[] { "Pin", "Ripeti pin" }.Contains(fieldName)) tagList.Add($"{WizardFieldRequirement.CONFIRM_PIN}: {idCredenziali}");

                // Extra requirements are attached only to the base fields and never to their
                // repeat fields.
                if ("Nome utente".Equals(fieldName) && fieldRequirementsForUsername != null) fieldRequirementsForUsername.ToList().ForEach(r => tagList.Add($"{r}"));
                if ("Password".Equals(fieldName) && fieldRequirementsForPassword != null) fieldRequirementsForPassword.ToList().ForEach(r => tagList.Add($"{r}"));
                if ("Pin".Equals(fieldName) && fieldRequirementsForPin != null) fieldRequirementsForPin.ToList().ForEach(r => tagList.Add($"{r}"));

                // The box's Name is actionKey#fieldName; the lookups that build the value after
                // the loop rely on that name.
                var thisControl = new System.Windows.Forms.TextBox() { TabIndex = _nextControlTab++, Name = $"{actionKey}#{fieldName}", Tag = tagList, Location = new System.Drawing.Point(lab.Width + CONTROL_SPACING, _nextControlTop), Width = isPassword ? 125 : 250, PasswordChar = isPassword ? '*' : '\0', BackColor = isRequired ? Color.Aquamarine : Color.White };

                if (new string[] { "Password", "Pin" }.Contains(fieldName))
                {
                    // aggiunta pulsante che inverte la visibilità dei caratteri immessi
                    var chk = new System.Windows.Forms.CheckBox() { TabIndex = _nextControlTab++, Location = new System.Drawing.Point(thisControl.Left + thisControl.Width + CONTROL_SPACING, _nextControlTop), Text = "mostra caratteri", AutoSize = true };
                    // Ticking the box clears PasswordChar to show the text; unticking restores
                    // '*'.
                    chk.CheckedChanged += (sender, e) => thisControl.PasswordChar = chk.Checked ? '\0' : '*';
                    pnlBody.Controls.Add(chk);
                }
                else if (new string[] { "Ripeti password", "Ripeti pin" }.Contains(fieldName))
                {
                    // An unused tab index is taken so that each repeat row advances the counter by
                    // two, the same as a base row with its checkbox.
                    _nextControlTab++;
                }
                _wizardEnqueuedActions.TryGetValue(actionKey, out string currentValue);
                // The queued string is split on "§" and this field's slot is taken. When nothing
                // is queued, currentValue is null and the box stays empty.
                thisControl.Text = currentValue?.Split(new string[]{"§"},StringSplitOptions.None)[fieldNames.IndexOf(fieldName)];

                // For this one credential id, an empty username box is prefilled with userCf.
                if ("sogei".Equals(idCredenziali) && "Nome utente".Equals(fieldName) && string.IsNullOrWhiteSpace(thisControl.Text))
                {
                    // purtroppo per SOGEI l'id è il CF
                    thisControl.Text = userCf;
                }

                // On losing focus, every text box in pnlBody is ordered by TabIndex and paired by
                // position: 0 with 1, 2 with 3. If the two Tag lists differ in count, an empty
                // value is queued with the text "Confronta i valori inseriti".
                thisControl.LostFocus += (sender, e) => 
                {
                    var lateralPanel = (thisControl.FindForm() as MilleMessage)?.pnlBody;
                    var orderedTextBoxes = lateralPanel?.Controls.Cast<Control>().Where(c => c is System.Windows.Forms.TextBox).OrderBy(t => t.TabIndex).ToList();
                    if (orderedTextBoxes?.Contains(thisControl) ?? false)
                    {
                        // The positions count all the text boxes in the panel, not only the ones
                        // from this call.
                        var sibling = orderedTextBoxes.ElementAt(orderedTextBoxes.IndexOf(thisControl) % 2 == 0 ? orderedTextBoxes.IndexOf(thisControl) + 1 : orderedTextBoxes.IndexOf(thisControl) - 1);
                        if((sibling.Tag as List<string>).Count() != (thisControl.Tag as List<string>).Count()) AddOrUpdateWizardAction(actionType, optionName, string.Empty, "Credenziali " + idCredenziali, $"Confronta i valori inseriti", execActionEvenIfFieldEmpty);
                    }
                };

                pnlBody.Controls.Add(lab);
                pnlBody.Controls.Add(thisControl);

                _nextControlTop += thisControl.Height + CONTROL_SPACING;
            }
            // Every box's text is joined in field order. For example, "u§p§p" with a repeat field;
            // all-empty boxes give "§§", which the next line turns into an empty value.
            string value = string.Join("§", fieldNames.Select(fn => $"{((pnlBody.Controls.Find($"{actionKey}#{fn}", false)).FirstOrDefault() as System.Windows.Forms.TextBox).Text}"));
            if (string.IsNullOrWhiteSpace(value.Replace("§", string.Empty))) value = string.Empty;
            // The shown text leaves out the repeat fields and uses " - " between parts, so three
            // base fields become "a - b - c".
            string label = string.Join("§", fieldNames.Where(fn => !fn.StartsWith("Ripeti ")).Select(fn => $"{((pnlBody.Controls.Find($"{actionKey}#{fn}", false)).FirstOrDefault() as System.Windows.Forms.TextBox).Text}"));
            AddOrUpdateWizardAction(actionType, optionName, value, $"Credenziali {idCredenziali}", label.Replace("§"," - "), execActionEvenIfFieldEmpty);
        }

        /// <summary>
        /// Builds an RTF summary of the queued report entries, shows the key as text, and uses
        /// colour 1 (blue) for section titles. Entries are hidden when their value is empty,
        /// "false", or starts with WZD_DONTEXEC, unless the matching flag is set. "ACTION_DISABLED"
        /// entries are always hidden.
        /// </summary>
        private void AddWizardReport(bool showEmptyFields, bool showUncheckedFields, bool showDontExecFields, string textForDontExecFields = "")
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(@"{\rtf1\ansi{\colortbl;\red0\green0\blue255;}");

            foreach (var r in _wizardEnqueuedReports.Values.Where(r => (!string.IsNullOrWhiteSpace(r.Value) | showEmptyFields) && (!r.Value.Equals("false", StringComparison.InvariantCultureIgnoreCase) | showUncheckedFields) && (!r.Value.StartsWith("WZD_DONTEXEC", StringComparison.InvariantCultureIgnoreCase) | showDontExecFields) && !r.Value.Equals("ACTION_DISABLED")))
            {
                // A WZD_TITLE entry starts a section: a blank line, then the bold blue key, then a
                // reset of colour and weight.
                if (r.Value?.Equals("WZD_TITLE") ?? false)
                {
                    // The builder ends with this text only when a title key ending in ":" has had
                    // no rows after it. In that case a placeholder line is added before the next
                    // title.
                    if (stringBuilder.ToString().Trim().EndsWith(@": \cf0\b0\line")) 
                    {
                        stringBuilder.Append(@"   Dati non presenti\line");
                    }
                    stringBuilder.Append(@"\line").Append(@"\b").Append(@"\cf1 " + r.Key + @" ").Append(@"\cf0" + @"\b0" + @"\line");
                }
                else
                {
                    // Entries whose value is exactly "True" show only their key, with any " =
                    // True" removed. Other entries show a bold key, then "= value", with "False"
                    // turned into "NO" and each WZD_DONTEXEC marker replaced by
                    // textForDontExecFields.
                    if (r.Value.Equals("True")) {
                        stringBuilder.Append((@"   " + r.Key + @"\line").Replace(@" = True",string.Empty));
                    }
                    else stringBuilder.Append((@"   " + @"\b " + r.Key + @" " + @"\b0" + @" = " + r.Value.Replace("False","NO") + "\\line").Replace(WZD_DONTEXEC_EMPTY_CRED, $"Non valorizzate {textForDontExecFields}").Replace(WZD_DONTEXEC_EMPTY, textForDontExecFields).Replace(WZD_DONTEXEC_FALSE, $"False {textForDontExecFields}"));
                }
            }

            AddRichTextBox(stringBuilder.ToString(), 25, RichTextBoxScrollBars.None, 0);
        }

        /// <summary>
        /// Shows only the wizard button panel and gives Next and Previous the tab indices after the
        /// page's fields. Previous is hidden on page 1, Next reads "Fine" on the last page, and
        /// Enter presses Next.
        /// </summary>
        private void AddWizardButtons()
        {
            pnlOkButton.Visible = false;
            pnlWizardButtons.Visible = true;
            pnlCustomButtons.Visible = false;
            btnNext.TabIndex = _nextControlTab++;
            btnPrevious.TabIndex = _nextControlTab++;
            if (_pageIndex == 1) btnPrevious.Visible = false;
            if (_pageIndex == _pageCount) btnNext.Text = "Fine";
            this.AcceptButton = btnNext;
            pnlWizardButtons.Width = this.Width - 5;
            pnlWizardButtons.BringToFront();
        }
        /// <summary>
        /// AutoSize can change Next's width, so Previous is moved to stay one spacing to its left.
        /// </summary>
        internal void SetWizardBtnNext(bool enabled, string text)
        {
            btnNext.Enabled = enabled;
            btnNext.Text = text;
            btnNext.AutoSize = true;
            btnPrevious.Left = btnNext.Left - btnPrevious.Width - CONTROL_SPACING;
        }

        /// <summary>
        /// Lays buttons out from the right edge of the panel. Button d's left is the panel width
        /// minus (d+1) times (buttonWidth + CONTROL_SPACING), so the first button is rightmost.
        /// Each click runs the button's tag as an action and closes the form.
        /// </summary>
        private void AddCustomButtons(List<(string btnLabel, string btnTag, string btnCountDown)> buttons, int buttonWidth = 100, int defaultOperationButton = 0)
        {
            pnlOkButton.Visible = false;
            pnlWizardButtons.Visible = false;
            pnlCustomButtons.Visible = true;
            int buttonHeight = 24;

            Button[] allButtons = new Button[buttons.Count];
            int d = 0;
            foreach (var btn in buttons)
            {
                allButtons[d] = new Button
                {
                    Height = buttonHeight,
                    Width = buttonWidth,
                    Top = btnOk.Top,
                    Left = (pnlCustomButtons.Width - ((buttonWidth * (d+1)) + (CONTROL_SPACING * (d+1)))),
                    Name = $"btn{d}",
                    TabIndex = d,
                    Text = btn.btnLabel,
                    Tag = btn.btnTag,
                    UseVisualStyleBackColor = true,
                    Visible = true
                };
                allButtons[d].BringToFront();
                // The foreach variable is captured once per iteration, so each button runs its own
                // tag.
                allButtons[d].Click += (sender1, e) => { ExecImmediateAction(btn.btnTag); Close(); };
                pnlCustomButtons.Controls.Add(allButtons[d]);

                // The countdown spec has the form "count_down=N|U". N is the starting tick count.
                // U equal to "S" gives one-second ticks; any other unit gives one-minute ticks.
                if(!string.IsNullOrEmpty(btn.btnCountDown))
                {
                    string[] countDownSpec = btn.btnCountDown.Split(new char[] { '=' });
                    string btnOperation = countDownSpec[0];
                    switch (btnOperation)
                    {
                        case "count_down":
                            // A spec with no "=" or "|", or a count that is not a number, throws
                            // inside the try. The button then keeps its plain text and gets no
                            // timer.
                            try
                            {
                                // countdownButtonIndex and buttonTicksLeft are single form fields,
                                // so when several buttons have countdowns, the last one set wins.
                                countdownButtonIndex = d;

                                string[] splittedCountDownOption = countDownSpec[1].Split(new char[] { '|' });

                                this.buttonTicksLeft = Int32.Parse(splittedCountDownOption[0]);

                                // Each tick calls UpdateCountDownButton with the label, tag and
                                // unit. The timer is disposed together with its button.
                                Timer timer1 = new Timer();
                                timer1.Tick += (sender1, e) => UpdateCountDownButton(btn.btnLabel, btn.btnTag, splittedCountDownOption[1]);
                                timer1.Interval = splittedCountDownOption[1].Equals("S") ? 1000 : 60000;
                                timer1.Start();
                                allButtons[d].Disposed += (sender1, e) => {
                                    timer1.Dispose();
                                };
                                // The text reads " minuti" only for unit "M"; any other unit reads
                                // " secondi".
                                allButtons[d].Text = allButtons[d].Text + " tra " + this.buttonTicksLeft.ToString() + (splittedCountDownOption[1].Equals("M") ? " minuti" : " secondi");
                            }
                            catch (Exception)
                            {

                            }
                            break;
                    }
                }

                d++;
            }
            // The default button's tag is kept as the post action, so defaultOperationButton must
            // be a valid index into buttons.
            _eventualPostAction = buttons[defaultOperationButton].btnTag;
        }
        #endregion complex controls


        #region events
        /// <summary>
        /// The option comparison is exact and case-sensitive. A missing option gives null, which
        /// counts as not hidden, and only then is Opacity set to 1.
        /// </summary>
        private void MilleMessage_Load(object sender, EventArgs e)
        {
            var hideTisMessage = DB_GetOpzione(Beans.TipoOpzione.GENERICA, _mwOptionHideThisMessage)?.Equals("true") ?? false;
            if (!hideTisMessage) Opacity = 1;
            else Close();
        }

        /// <summary>
        /// When _waitForFirstClick is set, the first click only clears the flag, and a second click
        /// is needed to close with OK.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            if(_waitForFirstClick)
            {
                _waitForFirstClick = false;
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Abort;
            Close();
        }


        /// <summary>
        /// The page closes with Yes only when VerifyFieldRequirements passes. The form's bottom and
        /// left edges are saved first in _Bottom and _Left.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            VerifyFieldRequirements(out bool requirementsAreSatisfied, out string errorMessage);
            if (requirementsAreSatisfied)
            {
                Cursor.Current = Cursors.WaitCursor;
                _Bottom = this.Top + this.Height;
                _Left = this.Left;
                
                DialogResult = DialogResult.Yes;
                Close();
            }
            else
            {
                // A failed check with an empty message keeps the page open without showing a box.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    MessageBox.Show(errorMessage, @"ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }
        #endregion events
    }
}
