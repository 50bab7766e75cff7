/*
 * Shows Windows Forms message boxes kept above other windows. The three plain overloads end in one
 * that creates a hidden topmost owner form, shows the standard message box over it and disposes
 * the owner once the box closes. The choice overload builds its own dialog instead: a wrapping
 * label, one radio button per element with an optional length-limited text field, then a
 * right-aligned row of buttons whose results come from GetResults. The form's final height is set
 * only after this layout, and the checked radio and its text are read back after ShowDialog
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Message box that stays above all windows (those of the host program too), plus a
    /// variant with a list of choices, each with an optional text field.
    /// </summary>
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string message, string title)
        {
            return Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons)
        {
            return Show(message, title, buttons, MessageBoxIcon.None);
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The box is modal to a topmost owner, so it opens above other windows; the using
            // block disposes the owner after the box is closed.
            using (Form owner = CreateTopMostOwner())
            {
                return MessageBox.Show(owner, message, title, buttons, icon);
            }
        }

        /// <summary>
        /// Shows the message with one choice for each element of selectElements (radio
        /// buttons). If textBoxLengths[i] is greater than zero, choice i has a text field beside it
        /// with that maximum length. buttonTexts gives the button captions (in the order of buttons,
        /// e.g. OK and Annulla). Choice defaultIndex starts selected, with defaultText in its field.
        /// On return selectedIndex is the selected choice (-1 if none) and typedText the text of
        /// its field (empty if it has none).
        /// </summary>
        public static DialogResult Show(string message, string title, string[] selectElements, int[] textBoxLengths,
            out int selectedIndex, out string typedText, MessageBoxButtons buttons, string[] buttonTexts,
            int defaultIndex = -1, string defaultText = null)
        {
            const int margin = 12;
            const int width = 520;

            List<RadioButton> radios = new List<RadioButton>();
            List<TextBox> textBoxes = new List<TextBox>();

            using (Form form = new Form())
            {
                form.Text = title;
                form.TopMost = true;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new Size(width, 100);

                Label label = new Label();
                label.Text = message;
                label.Location = new Point(margin, margin);
                label.MaximumSize = new Size(width - 2 * margin, 0);
                label.AutoSize = true;
                form.Controls.Add(label);

                // y is the top of the next row. It starts below the label, whose PreferredHeight
                // already reflects the text wrapped to the width limit set by MaximumSize.
                int y = margin + label.PreferredHeight + margin;
                for (int i = 0; i < selectElements.Length; i++)
                {
                    RadioButton radio = new RadioButton();
                    radio.Text = selectElements[i];
                    radio.AutoSize = true;
                    radio.Location = new Point(margin, y);
                    // When defaultIndex is -1 or out of range, no radio starts checked, so
                    // selectedIndex can come back as -1.
                    radio.Checked = (i == defaultIndex);
                    form.Controls.Add(radio);
                    radios.Add(radio);

                    TextBox textBox = null;
                    // A null or short textBoxLengths array simply means that the remaining choices
                    // get no field.
                    int maxLength = (textBoxLengths != null && i < textBoxLengths.Length) ? textBoxLengths[i] : 0;
                    if (maxLength > 0)
                    {
                        textBox = new TextBox();
                        textBox.MaxLength = maxLength;
                        // The field starts 6 px past the radio's width, which counts as at least
                        // 24. For example, a radio 100 wide gives left = 12 + 100 + 6 = 118 and a
                        // field width of 520 - 118 - 12 = 390.
                        int left = margin + Math.Max(radio.PreferredSize.Width, 24) + 6;
                        textBox.Location = new Point(left, y - 2);
                        textBox.Width = width - left - margin;
                        if (i == defaultIndex && defaultText != null)
                            textBox.Text = defaultText;
                        RadioButton owner = radio;
                        // Entering a field checks its own radio, so text the user types belongs to
                        // the choice that ends up selected.
                        textBox.Enter += (s, e) => owner.Checked = true;
                        form.Controls.Add(textBox);
                    }
                    // Null is added for choices without a field, so textBoxes stays index-aligned
                    // with radios. The read-back after ShowDialog depends on this.
                    textBoxes.Add(textBox);
                    y += 28;
                }

                y += margin;
                DialogResult[] results = GetResults(buttons);
                int buttonWidth = 160;
                // Right-aligns the row. With two buttons, x = 520 - 12 - 2 * 166 + 6 = 182; the
                // second button starts at 348 and ends at 508, which is width minus margin.
                int x = width - margin - results.Length * (buttonWidth + 6) + 6;
                for (int i = 0; i < results.Length; i++)
                {
                    Button button = new Button();
                    // A missing or empty caption falls back to the enum name, such as "Cancel".
                    button.Text = (buttonTexts != null && i < buttonTexts.Length && !string.IsNullOrEmpty(buttonTexts[i])) ? buttonTexts[i] : results[i].ToString();
                    button.DialogResult = results[i];
                    button.Size = new Size(buttonWidth, 40);
                    button.Location = new Point(x + i * (buttonWidth + 6), y);
                    form.Controls.Add(button);
                    // Enter presses the first button and Esc the last; with a single button, that
                    // button takes both roles.
                    if (i == 0) form.AcceptButton = button;
                    if (i == results.Length - 1) form.CancelButton = button;
                }
                // The height covers the last y, the 40 px button height and a bottom margin.
                form.ClientSize = new Size(width, y + 40 + margin);

                DialogResult result = form.ShowDialog();

                // Radios in the same container are mutually exclusive, so at most one is checked.
                selectedIndex = radios.FindIndex(r => r.Checked);
                typedText = (selectedIndex >= 0 && textBoxes[selectedIndex] != null) ? textBoxes[selectedIndex].Text : string.Empty;
                return result;
            }
        }

        /// <summary>
        /// Returns the results in display order. Any value not listed, OK included, gives a single
        /// OK.
        /// </summary>
        private static DialogResult[] GetResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel:
                    return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel:
                    return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default:
                    return new[] { DialogResult.OK };
            }
        }

        /// <summary>
        /// Invisible topmost window used as the owner of the message box.
        /// </summary>
        private static Form CreateTopMostOwner()
        {
            Form owner = new Form();
            owner.TopMost = true;
            owner.ShowInTaskbar = false;
            owner.StartPosition = FormStartPosition.Manual;
            // The owner is borderless, 1x1 and far off screen, so it is not visible even though it
            // is shown and focused.
            owner.Location = new Point(-32000, -32000);
            owner.Size = new Size(1, 1);
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.Show();
            owner.Focus();
            return owner;
        }
    }
}
