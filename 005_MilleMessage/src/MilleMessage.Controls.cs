/*
 * Builds one WinForms window that shows either a tip/info message or one page of a multi-page
 * wizard, filling a scrolling body panel with controls stacked top to bottom. Both public
 * constructors run the designer setup and then Init, which applies defaults, lets DefineType add
 * the content, and then sizes and places the window from the final stacking position. Every Add
 * method places its control at _nextControlTop and then moves that cursor down. Wizard inputs
 * write their current values into the shared _wizardEnqueuedActions dictionary when created, on
 * every edit, and when enabled or disabled. Controls copy _iconType and pnlBody.BackColor when
 * they are created, so AddTitle's settings only affect controls added after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Utility;
using MilleMessage.Properties;
using Eu.Teltaza.MilleCommons.Beans;
using DAO.Millewin;

namespace MilleMessage
{
    public partial class MilleMessage : Form
    {
        /// <summary>
        /// Static, so the constructor of each new instance replaces it and all instances share the
        /// most recently fetched helper.
        /// </summary>
        internal static DelegateLogHelper LogHelper { get; private set; }

        public bool _isDataManagerToDisconnectOnClose = false;
        public string _eventualPostAction = string.Empty;
        private IconType _iconType = IconType.TIP;
        /// <summary>
        /// Vertical cursor in pnlBody coordinates: each Add method uses it as its control's top and
        /// then advances it, and Init turns its final value into the panel height.
        /// </summary>
        private int _nextControlTop = CONTROL_SPACING; // left to 10 to avoid top scroll bar overlaps
        /// <summary>
        /// Next tab index for focusable wizard inputs, taken with a post-increment so controls tab
        /// in creation order; read-only text boxes get 999 instead.
        /// </summary>
        private int _nextControlTab = 0;
        /// <summary>
        /// Set by AddCheckBoxToHideThisMessage; when it is not blank, Init adds the height of the
        /// hide-this-message panel to the window height.
        /// </summary>
        private string _mwOptionHideThisMessage = string.Empty;
        /// <summary>
        /// Remaining seconds for the timeout label, set by AddTimeoutLabel and decremented once per
        /// timer tick. Because it is a single field, it holds one countdown per form.
        /// </summary>
        private int labelSecondsLeft = 60;
        private int buttonTicksLeft = 60;
        private int countdownButtonIndex = 60;
        private System.ComponentModel.IContainer components = null;
        private readonly string NON_MANDATORY_FIELDS = "I dati non obbligatori possono eventualmente essere inseriti in un secondo momento dal menu di Millewin ";
        private readonly string MISSING_FIELDS = "I dati mancanti possono eventualmente essere inseriti in un secondo momento dal menu di Millewin ";
        private readonly string MISSING_CREDENTIALS = "Se non hai a disposizione le credenziali, puoi lasciare vuoti i campi. Le credenziali potranno essere inserite successivamente in Millewin dalla maschera di progetto.";
        public MilleMessage()
        {
            // Must run first, because Init and every Add method use designer controls such as
            // pnlBody, btnOk and pnlOkButton.
            InitializeComponent();
            TopLevel = true;
            TopMost = true;
            LogHelper = DaoTools.GetLogHelper("MilleMessage", null);
        }

        /// <summary>
        /// Metodo di inizializzazione della maschera per le funzionalità wizard
        /// </summary>
        /// <param name="milleMessageType">Tipo di maschera. Solitamente, il valore sarà WIZARD</param>
        /// <param name="dataManager">Object di connessione alla banca dati di Millewin (per operazioni di lettura/scrittura)</param>
        /// <param name="pageIndex">Indice del wizard corrente (la prima finestra delle tipologia wizard è 1)</param>
        /// <param name="pageCount">Numero totale di anteprime</param>
        /// <param name="wizardEnqueuedActions">Object che contiene le operazioni da accodare che indicano le operazioni necessarie da eseguire
        /// al termine delle schermate wizard</param>
        /// <param name="parameters">Array di attributi da inserire nella maschera della tipologia WIZARD. Il primo attributo deve essere il <title>.
        /// Gli attributi disponibili (controls) sono definiti e codificati nella classe WizardControl</param> 
        public MilleMessage(MilleMessageType milleMessageType, IMillewin dataManager, int pageIndex, int pageCount, ref Dictionary<string, string> wizardEnqueuedActions, ref Dictionary<string, KeyValuePair<string, string>> wizardEnqueuedReports, params string[] parameters) : this()
        {
            // The dictionaries are reference objects, so entries the controls add or remove during
            // this page are visible to the caller. They and the page numbers must be assigned
            // before Init, because the wizard Add methods read them while DefineType builds the
            // page.
            _wizardEnqueuedActions = wizardEnqueuedActions;
            _wizardEnqueuedReports = wizardEnqueuedReports;
            _pageIndex = pageIndex;
            _pageCount = pageCount;
            Init(milleMessageType, dataManager, parameters);
        }

        /// <summary>
        /// Metodo di inizializzazione della maschera per le funzionalità di suggerimenti, alert, info ecc...
        /// </summary>
        /// <param name="milleMessageType">Tipo di maschera. Solitamente, il valore sarà TIP</param>
        /// <param name="dataManager">Object di connessione alla banca dati di Millewin (per operazioni di lettura/scrittura)</param>
        /// <param name="parameters">Array di attributi da inserire nella maschera della tipologia TIP. Il primo attributo deve essere il <title>.
        /// Gli attributi disponibili (controls) sono definiti e codificati nella classe TipControl</param>
        public MilleMessage(MilleMessageType milleMessageType, IMillewin dataManager, params string[] parameters) : this()
        {
            // Same setup path as the wizard constructor, but this constructor assigns no wizard
            // dictionaries or page numbers.
            Init(milleMessageType, dataManager, parameters);
        }

        /// <summary>
        /// Order matters: defaults for title, icon and width are set before DefineType so that
        /// AddTitle can override them, and sizing runs afterwards because it depends on how far the
        /// content pushed _nextControlTop.
        /// </summary>
        private void Init(MilleMessageType milleMessageType, object dataManager, params string[] parameters)
        {
            // The as cast gives null when the object does not implement IMillewin.
            _dataManager = dataManager as IMillewin;
            Text = "MILLEWIN SUGGERIMENTI";
            Icon = Resources.lightbulb;
            Width = 600;
            // The height of the screen showing the form caps the window height. The cap is stored
            // before DefineType runs, and if content raises it, the check after DefineType lowers
            // it back to the screen height.
            int maxScreenHeight = Screen.FromControl(this).Bounds.Height;
            _MaxHeight = maxScreenHeight;
            AcceptButton = btnOk;
            pnlBody.Left = ICON_WIDTH;
            // RectangleToScreen keeps the rectangle's size, so this is the client width minus the
            // icon column.
            pnlBody.Width = RectangleToScreen(ClientRectangle).Width - ICON_WIDTH;
            pnlBody.AutoScroll = true;
            // Clearing first leaves the body holding only the controls DefineType adds.
            pnlBody.Controls.Clear();
            DefineType(milleMessageType, parameters);
            if (_MaxHeight > maxScreenHeight)
            {
                _MaxHeight = maxScreenHeight;
            }
            pnlBody.Height = _nextControlTop + 30; // service margin for graphic reason
            // Example: pnlBody.Top 0, cursor 400 and an OK panel 50 high give a panel of 430 and a
            // window of 430 + 50 + 30 = 510, with no hide panel.
            int newHeight = pnlBody.Top + pnlBody.Height + pnlOkButton.Height + (!String.IsNullOrWhiteSpace(_mwOptionHideThisMessage) ? pnlHideThisMessage.Height : 0) + 30; // service margin for screens with 125% zoom
            if (newHeight > _MaxHeight)
            {
                // When the content overflows by more than one spacing step, a blank label is
                // appended below the last control, so the scrolled content ends with extra space.
                if (newHeight > _MaxHeight + CONTROL_SPACING) AddLabel("");
                // Shrinks the panel by exactly the overflow, and the panel's auto-scroll makes the
                // rest reachable. Example: newHeight 1200 and _MaxHeight 1080 turn a panel of 1130
                // into 1130 - 1200 + 1080 = 1010.
                pnlBody.Height = (pnlBody.Height - newHeight) + _MaxHeight;
                // The same sum as newHeight, now using the shrunken panel, so the window height
                // comes out equal to _MaxHeight.
                Height = pnlBody.Top + pnlBody.Height + pnlOkButton.Height + (!String.IsNullOrWhiteSpace(_mwOptionHideThisMessage) ? pnlHideThisMessage.Height : 0) + 30;
            }
            else
            {
                Height = newHeight;
            }
            // Stretches the icon column to match the final body height.
            icoControl.Height = pnlBody.Height;
            // A window taller than the requested bottom coordinate would get a negative top, so
            // the bottom is raised to the height and the window starts at y = 0.
            if (_Bottom - Height < 0)
            {   // if new height result in form outside of screen...
                _Bottom = Height;
            }
            // Bottom-anchored manual placement only happens when both coordinates are positive.
            // Example: _Bottom 900 and Height 500 put the top edge at 400.
            if (_Bottom > 0 && _Left > 0)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(_Left, _Bottom - Height);
            }
            if (AcceptButton != btnOk)
            {   // if none of the user controls is a button...
                Type[] excludedTypes = { typeof(PictureBox) };
                // Focuses the lowest tab index among body controls whose exact type is not
                // PictureBox. First throws when none qualifies, so content that replaces the
                // accept button must add at least one other control.
                ActiveControl = pnlBody.Controls.OfType<Control>().Where(c => !excludedTypes.Contains(c.GetType())).OrderBy(c => c.TabIndex).First();
            }
            Cursor.Current = Cursors.Arrow;
        }

        /// <summary>
        /// Must be called before the other content is added: it sets _iconType and
        /// pnlBody.BackColor, which later controls copy, and for wizards it moves pnlBody.Top,
        /// which Init's height sums use.
        /// </summary>
        internal void AddTitle(string title, IconType iconType)
        {
            _iconType = iconType;
            // TIP and WIZARD keep the system control colour for the window, and every other type
            // gets white.
            BackColor = iconType.Equals(IconType.TIP) ? SystemColors.Control
                : iconType.Equals(IconType.WIZARD) ? SystemColors.Control 
                : Color.White;
            // Only wizards get a white body panel, and the other types use the window colour.
            pnlBody.BackColor = iconType.Equals(IconType.WIZARD) ? Color.White : BackColor;
            Text = iconType.Equals(IconType.TIP) ? $"MILLEWIN SUGGERIMENTI - {title}"
                : iconType.Equals(IconType.WIZARD) ? $"MILLEWIN PROCEDURA GUIDATA - {title}"
                : $"MILLEWIN INFO - {title}";
            Icon = iconType.Equals(IconType.TIP) ? Resources.lightbulb
                : iconType.Equals(IconType.WIZARD) ? Resources.magic_wand
                : Resources.information;
            Bitmap bmp = iconType.Equals(IconType.TIP) ? Resources.lightbulb_32x32
                : iconType.Equals(IconType.WIZARD) ? Resources.magic_wand_32x32
                : Resources.information_32x32;
            if (iconType.Equals(IconType.WIZARD))
            {
                Image i = Resources.wizard;
                // The banner spans the current form width, which Init has already set to 600, and
                // sits on the form itself, above the body panel.
                PictureBox wizzardBanner = new PictureBox()
                {
                    BackColor = BackColor,
                    Image = i,
                    Location = new Point(0, 0),
                    Width = Width,
                    Height = 60,
                    SizeMode = PictureBoxSizeMode.StretchImage
                };
                Controls.Add(wizzardBanner);
                // The body starts under the 60-pixel banner, so the banner never scrolls with the
                // content.
                pnlBody.Top = wizzardBanner.Height;
            }
            // The icon column is added to the form rather than the body, so it stays fixed while
            // the body scrolls. Its height here comes from the current form height, and Init later
            // replaces it with the body height.
            icoControl = new Label()
            {
                BackColor = pnlBody.BackColor,
                Image = bmp,
                ImageAlign = ContentAlignment.TopCenter,
                Location = new Point(0, pnlBody.Top),
                Size = new Size(ICON_WIDTH, Height - 73),
                Padding = new Padding(0, Math.Min(25, (Height-70) / 5), 0, 0)
            };
            Controls.Add(icoControl);
        }

        private void AddLabel(string text, bool bold = false, bool center = false, bool justify = true, bool blueTitle = false, bool addBlueTitleToReport = false)
        {
            // Forwards with an empty link list.
            AddLabel(text, new List<(string linkedText, string execImmediateAction, int occurrence)>(), bold, center, justify, blueTitle, addBlueTitleToReport);
        }

        private void AddLabel(string text, List<(string linkedText, string execImmediateAction)> links, bool bold = false, bool center = false, bool justify = true, bool blueTitle = false, bool addBlueTitleToReport = false, bool closeOnLink = false)
        {
            // Turns each pair into a triple with occurrence 1. A null list stays null because of
            // the ?. operator.
            AddLabel(text, links?.Select(l => (l.linkedText, l.execImmediateAction, 1)).ToList(), bold, center, justify, blueTitle, addBlueTitleToReport, closeOnLink);
        }

        private void AddLabel(string text, List<(string linkedText, string execImmediateAction, int occurrence)> links, bool bold = false, bool center = false, bool justify = true, bool blueTitle = false, bool addBlueTitleToReport = false, bool closeOnLink = false)
        {
            // Every icon type currently resolves to TopLeft.
            ContentAlignment _alignment = _iconType.Equals(IconType.TIP) ? ContentAlignment.TopLeft : _iconType.Equals(IconType.WIZARD) ? ContentAlignment.TopLeft : ContentAlignment.TopLeft;
            // Equal minimum and maximum widths combined with AutoSize fix the width and let the
            // height grow as the text wraps. Blank text gets no top padding, which keeps spacer
            // labels thin, and blue titles are centred with extra bottom padding.
            LinkLabel label = new LinkLabel()
            {
                Text = text,
                BackColor = blueTitle ? Color.DodgerBlue : pnlBody.BackColor,
                ForeColor = blueTitle ? Color.White : ForeColor,
                TextAlign = center | blueTitle ? ContentAlignment.MiddleCenter : _alignment,
                Font = (bold | blueTitle) ? new Font(Font, FontStyle.Bold) : Font,
                UseCompatibleTextRendering = true,
                Location = new Point(0, _nextControlTop),
                Padding = new Padding(0, String.IsNullOrWhiteSpace(text) ? 0 : CONTROL_SPACING, AUTO_SCROLL_MARGIN_WIDTH, blueTitle ? CONTROL_SPACING : 0),
                MaximumSize = new Size(pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH - 5, 0),
                MinimumSize = new Size(pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH - 5, 0),
                AutoSize = true
            };
            pnlBody.Controls.Add(label);
            if (justify)
            {   // justify only if needed, it takes time to do so...
                // The text returned by Justify replaces the local text, so the report entry below
                // is keyed by the justified text.
                text = label.Justify(5);
            }
            ManageLinks(label, links, closeOnLink);
            // Only when both flags are set, a blue title is recorded in the report dictionary; the
            // same title text overwrites its earlier entry. That dictionary must then be present.
            if (blueTitle & addBlueTitleToReport) _wizardEnqueuedReports[text] = new KeyValuePair<string, string>($"{text}:", "WZD_TITLE");
            _nextControlTop += label.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// Shows a right-aligned label that counts down once per second and, when the countdown
        /// reaches zero, runs the requested action and closes the form.
        /// </summary>
        private void AddTimeoutLabel(string text, int countDown, string requestedEndCountDownAction, bool justify = true)
        {
            Label label = new Label()
            {
                BackColor = pnlBody.BackColor,
                Text = text,
                Padding = new Padding(0, 30, 0, 0),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(0, _nextControlTop),
                MaximumSize = new Size(pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH, 0),
                MinimumSize = new Size(pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH, 0),
                AutoSize = true,
                UseCompatibleTextRendering = true
            };
            pnlBody.Controls.Add(label);
            if (justify) text = label.Justify(5);
            try
            {
                labelSecondsLeft = countDown;
                Timer timer1 = new Timer();
                // The handler captures the justified text, so each tick rebuilds the label from
                // that base plus the remaining time. Example: countDown 3 ticks to 2, then 1, then
                // 0, so the action runs about three seconds after the label appears.
                timer1.Tick += (sender1, ex) => lblTextCountDown(label, text, requestedEndCountDownAction);
                timer1.Interval = 1000;
                timer1.Start();

                // The timer lives as long as the label: disposing the label, for example when the
                // form closes, disposes the timer.
                label.Disposed += (sender1, ex) =>
                {
                    timer1.Dispose();
                };
                label.Text = label.Text + " " + convertSecondsToTimer(countDown);

            }
            catch (Exception) { }
            // Advances by 3 instead of the usual spacing, because the label already carries 30
            // pixels of top padding.
            _nextControlTop += label.Height + 3;
        }

        private void lblTextCountDown(Label control, string text, string requestedEndCountDownAction)
        {
            labelSecondsLeft--;
            if (labelSecondsLeft == 0)
            {
                // The action runs before Close, while the form and its controls still exist.
                ExecImmediateAction(requestedEndCountDownAction);
                Close();
            }
            else
                control.Text = text + "  " + convertSecondsToTimer(labelSecondsLeft);

        }

        /// <summary>
        /// Example: 3725 seconds is 1 h 2 min 5 s and gives "1 ora 2 minuti 5 secondi". 60 gives "1
        /// minuto 0 secondi". Hours and minutes are left out when zero, and seconds always appear.
        /// </summary>
        private string convertSecondsToTimer(int seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            return (t.Hours > 0 ? t.Hours == 1 ? $"{1} ora " : $"{t.Hours} ore " : String.Empty) +
                   (t.Minutes > 0 ? t.Minutes == 1 ? $"{1} minuto " : $"{t.Minutes} minuti " : String.Empty) +
                   $"{t.Seconds} secondi";
        }



        private void AddPictureBox(Image image)
        {
            double imageWidth = image.Width;
            int imageHeight = image.Height;
            // Centres the image in the width left after the icon column and LEFT_PADDING. An image
            // wider than that space gets a negative left offset.
            int left = (Width - ICON_WIDTH - LEFT_PADDING - image.Width) / 2;
            PictureBox pb = new PictureBox()
            {
                BackColor = pnlBody.BackColor,
                Image = image,
                Location = new Point(left, _nextControlTop),
                Width = (int)imageWidth,
                Height = imageHeight,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            pnlBody.Controls.Add(pb);
            _nextControlTop += pb.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// Adds read-only, borderless text whose height fits its content unless controlHeigth is
        /// positive. A string starting with "{" is loaded as RTF, and any other string as plain
        /// text.
        /// </summary>
        private void AddRichTextBox(string text, int indent = 15, RichTextBoxScrollBars scrollBars = RichTextBoxScrollBars.Vertical, int controlHeigth = 0)
        {
            ContentAlignment _alignment = _iconType.Equals(IconType.TIP) ? ContentAlignment.TopLeft : ContentAlignment.TopLeft;
            RichTextBox date = new RichTextBox()
            {
                AutoSize = true,
                BackColor = BackColor,
                Padding = new Padding(indent, 15, indent, 15),
                Location = new Point(0, _nextControlTop),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                WordWrap = true,
                Multiline = true,
                ScrollBars = scrollBars,
            };
            date.SelectAll();
            // The padding values are also applied as selection indents.
            date.SelectionIndent = date.Padding.Left;
            date.SelectionRightIndent = date.Padding.Right;
            date.DeselectAll();
            date.Width = pnlBody.Width - date.Left - 25; // 25 is the margine of the scroll bar
            // Clicked links are routed through ExecImmediateAction with an OPEN_URL= prefix.
            date.LinkClicked += (sender,e)=>ExecImmediateAction("OPEN_URL=" + e.LinkText);
            if (date.ScrollBars == RichTextBoxScrollBars.None)
            {
                // Without its own scroll bars, the box forwards wheel movement to the panel.
                // AutoScrollPosition reads negative and must be set positive, hence the negation.
                // Example: Y -200 and Delta 120 set 80, moving the view 120 pixels up.
                date.MouseWheel += (s, e) =>
                 {
                     Point ptVScroll = pnlBody.AutoScrollPosition;
                     Point newScrollPoint = new Point(ptVScroll.X, -ptVScroll.Y - e.Delta);
                     pnlBody.AutoScrollPosition = newScrollPoint;
                 };
            }
            pnlBody.Controls.Add(date);

            if (text.StartsWith("{"))
            {
                date.Rtf = text;
            }
            else
            {
                date.Text = text;
            }

            // Measures the wrapped text at the box width. The vertical padding is added because
            // this measurement does not include it.
            Size size = TextRenderer.MeasureText(date.Text, date.Font, date.Size, TextFormatFlags.WordBreak);
            date.Height = controlHeigth > 0 ? controlHeigth : size.Height + date.Padding.Top + date.Padding.Bottom; 
            _nextControlTop += date.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// A blank option name leaves the panel hidden. Otherwise the stored name makes Init
        /// include the panel in the window height, so this must run while DefineType builds the
        /// content.
        /// </summary>
        private void AddCheckBoxToHideThisMessage(string mwOptionName)
        {
            if (!String.IsNullOrWhiteSpace(mwOptionName))
            {
                pnlHideThisMessage.Visible = true;
                chkHideThisMessage.Left = (Width - chkHideThisMessage.Width) / 2 + CONTROL_SPACING;
                _mwOptionHideThisMessage = mwOptionName;
            }
        }

        private void AddPageAdvancement()
        {
            // Centres the row on the assumption that each step image is 50 pixels wide.
            int l = (pnlBody.Width - 50 * _pageCount) / 2;
            // Example: page 2 of 4 draws one done image, then page_2, then page_3_todo and
            // page_4_todo. A resource must exist for every page number used, because the loaded
            // image's width is read directly.
            for (int i = 0; i < _pageIndex-1; i++)
            {
                Bitmap done = Resources.page_done;
                PictureBox pageDone = new PictureBox()
                {
                    BackColor = pnlBody.BackColor,
                    Image = done,
                    Location = new Point(l, _nextControlTop),
                    Width = done.Width,
                    Height = done.Height,
                    SizeMode = PictureBoxSizeMode.Normal
                };
                pnlBody.Controls.Add(pageDone);
                l = l + done.Width;
            }
            Image page = (Image)Resources.ResourceManager.GetObject($"page_{_pageIndex}");
            PictureBox pageCurrent = new PictureBox()
            {
                BackColor = pnlBody.BackColor,
                Image = page,
                Location = new Point(l, _nextControlTop),
                Width = page.Width,
                Height = page.Height,
                SizeMode = PictureBoxSizeMode.Normal
            };
            pnlBody.Controls.Add(pageCurrent);
            l = l + page.Width;
            for (int i = _pageIndex; i < _pageCount; i++)
            {
                Image page_todo = (Image)Resources.ResourceManager.GetObject($"page_{i + 1}_todo");
                PictureBox pageTodo = new PictureBox()
                {
                    BackColor = pnlBody.BackColor,
                    Image = page_todo,
                    Location = new Point(l, _nextControlTop),
                    Width = page_todo.Width,
                    Height = page_todo.Height,
                    SizeMode = PictureBoxSizeMode.Normal
                };
                pnlBody.Controls.Add(pageTodo);
                l = l + page_todo.Width;
            }
            // Advances by a fixed 35 rather than by the image height.
            _nextControlTop += 35;
        }

        /// <summary>
        /// Metodo di definizione del controllo di tipo TextBox
        /// </summary>
        /// <param name="actionType">Tipo di azione wizard</param>
        /// <param name="optionName">Segnalibro/operazione di attributo della tipologia selezionata con actionType</param>
        /// <param name="label">Testo descrittivo del controllo da visualizzare nella schermata</param>
        /// <param name="defaultValue">Valore di default da impostare nella casella di testo</param>
        /// <param name="showLabel">Scegliere true per visualizzare il testo descrittivo del controllo</param>
        /// <param name="labelBold">Scegliere true per visualizzare il testo descrittivo del controllo in grassetto</param>
        /// <param name="characterCasing">Stile di formattazione del testo. Lasciare il valore CharacterCasing.Normal in caso non ci fossero indicazioni in merito</param>
        /// <param name="readOnly">Scegliere true per impostare la casella di testo in visualizzazione in sola lettura. Il valore di default è false</param>
        /// <param name="isRequired">Scegliere true se il campo è obbligatorio</param>
        /// <param name="usePasswordChar">Scegliere true per impostare i caratteri visibili/mascherati da password</param>
        /// <param name="execActionEvenIfFieldEmpty">Scegliere false per eseguire l'azione solo a casella di testo compilata</param>
        /// <param name="links">Collegamenti da inserire nel testo descrittivo del controllo</param>
        private void AddTextBox(WizardAction actionType, string optionName, string label, string defaultValue = "", bool showLabel = true, bool labelBold = false, CharacterCasing characterCasing = CharacterCasing.Normal, bool readOnly = false, bool isRequired = false, bool usePasswordChar = false, bool execActionEvenIfFieldEmpty = false, List<(string linkedText, string execImmediateAction, int occurrence)> links = null, Action<Control, string> OnTextChanged = null, Action<Control, string> OnLostFocus = null, WizardFieldRequirement[] fieldRequirements = null)
        {
            // The key names the control and is also its dictionary key, so a stored value can be
            // matched back to the field.
            string wizardActionKey = GetWizardActionKey(actionType, optionName);
            int left = 0;
            if (showLabel)
            {
                // The label column has a fixed width of 200, right-aligned, and the text box
                // starts one spacing step to its right. With showLabel false, the box starts at 0.
                LinkLabel labelControl = new LinkLabel()
                {
                    BackColor = pnlBody.BackColor,
                    Text = $"{label}:",
                    Font = labelBold ? new Font(Font, FontStyle.Bold) : Font,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(0, _nextControlTop),
                    Padding = new Padding(0, 0, 0, 0),
                    MinimumSize = new Size(200,0),
                    MaximumSize = new Size(200,0),
                    AutoSize = true
                };
                pnlBody.Controls.Add(labelControl);
                left = labelControl.Left + labelControl.Width + CONTROL_SPACING;
                ManageLinks(labelControl, links, false);
            }
            List<string> tagList = new List<string>();
            // The tag list carries requirement strings built from the label. When the label
            // contains the marker, the marker's length is cut from the end of the label.
            if (isRequired) tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {(label.Contains(" (obbligatorio)") ? label.Substring(0, label.Length - " (obbligatorio)".Length) : label)}");
            fieldRequirements?.ToList().ForEach(c => tagList.Add($"{c}: {label}"));
            TextBox thisControl = new TextBox()
            {
                Name = wizardActionKey,
                Location = new Point(left, _nextControlTop),
                Width = usePasswordChar ? 125 : 250,
                PasswordChar = usePasswordChar ? '*' : '\0',
                Tag = tagList,
                BackColor = readOnly ? Color.LightGray : (isRequired ? Color.Aquamarine : Color.White),
                CharacterCasing = characterCasing,
                ReadOnly = readOnly,
                TabIndex = readOnly ? 999 : _nextControlTab++, // put the higher tab index to prevent focus on textbox
                TabStop = !readOnly
            };
            if (usePasswordChar)
            {
                CheckBox chk = new CheckBox()
                {
                    TabIndex = _nextControlTab++,
                    Location = new Point(thisControl.Left + thisControl.Width + CONTROL_SPACING, _nextControlTop),
                    Text = "mostra caratteri",
                    AutoSize = true
                };
                // The checkbox toggles masking, and unchecking it restores the '*' character.
                chk.CheckedChanged += (sender, e) => thisControl.PasswordChar = chk.Checked ? '\0' : '*';
                pnlBody.Controls.Add(chk);
            }
            _wizardEnqueuedActions.TryGetValue(wizardActionKey, out string text);
            // A non-blank value already in the dictionary, for example from an earlier visit to
            // the page, takes precedence over the default. A missing key leaves text null, and the
            // default is used.
            string labelText = !String.IsNullOrWhiteSpace(text) ? text : defaultValue;
            thisControl.Text = labelText;
            // Registers the initial value straight away, so the action exists even if the user
            // never edits the field, and runs the focus callback once so that dependent logic sees
            // the starting state.
            AddOrUpdateWizardAction(actionType, optionName, thisControl.Text, label, thisControl.Text, execActionEvenIfFieldEmpty);
            OnLostFocus?.Invoke(thisControl, thisControl.Text);
            thisControl.LostFocus += (sender, e) =>
            {
                AddOrUpdateWizardAction(actionType, optionName, thisControl.Text, label, thisControl.Text, execActionEvenIfFieldEmpty);
                OnLostFocus?.Invoke(thisControl, thisControl.Text);
            };
            thisControl.TextChanged += (sender, e) =>
            {
                AddOrUpdateWizardAction(actionType, optionName, thisControl.Text, label, thisControl.Text, execActionEvenIfFieldEmpty);
                OnTextChanged?.Invoke(thisControl, thisControl.Text);
            };
            // Disabling the box removes its action, so disabled fields contribute nothing, and
            // re-enabling it registers the current text again.
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    AddOrUpdateWizardAction(actionType, optionName, thisControl.Text, label, thisControl.Text, execActionEvenIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };
            pnlBody.Controls.Add(thisControl);
            _nextControlTop += thisControl.Height + CONTROL_SPACING;
        }

        /// <summary>
        /// Adds a checkbox whose state is stored either as the custom values given for checked and
        /// unchecked, or as "True"/"False" when those values are null. It reacts to changes and to
        /// enabling or disabling the same way the text box does.
        /// </summary>
        private void AddCheckBox(WizardAction actionType, string optionName, string label, bool defaultValue = false, string optionValueIfChecked = null, string optionValueIfNotChecked = null, bool showLabel = true, bool bold = false, bool indent = false, bool execActionIfUnchecked = true, Action<Control, bool> OnCheckedChanged = null)
        {
            string wizardActionKey = GetWizardActionKey(actionType, optionName);
            CheckBox thisControl = new CheckBox()
            {
                TabIndex = _nextControlTab++,
                Name = wizardActionKey,
                BackColor = pnlBody.BackColor,
                Font = bold ? new Font(Font, FontStyle.Bold) : Font,
                Location = new Point(indent ? 25 : 5, _nextControlTop),
                Width = 24,
                Text = showLabel ? $"   {label}" : String.Empty,
                AutoSize = true
            };
            _wizardEnqueuedActions.TryGetValue(wizardActionKey, out string value);
            // A blank stored value falls back to the default, and a value matching either custom
            // value is checked only if it equals the checked one. Any other value goes through
            // Boolean.Parse, which throws on text other than true/false. Example: with "S"/"N", a
            // stored "N" gives unchecked, and a stored "True" gives checked.
            bool isChecked = String.IsNullOrWhiteSpace(value)
                ? defaultValue
                : (value.Equals(optionValueIfChecked) || value.Equals(optionValueIfNotChecked)) ? value.Equals(optionValueIfChecked) : Boolean.Parse(value);
            thisControl.Checked = isChecked;
            // Example: unchecked with optionValueIfNotChecked null stores "False".
            string text = (!thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString());
            // The stored text and the plain boolean string are passed separately, so the action
            // can hold the custom value while the boolean is also available.
            AddOrUpdateWizardAction(actionType, optionName, text, label, thisControl.Checked.ToString(), execActionIfUnchecked);
            OnCheckedChanged?.Invoke(thisControl, thisControl.Checked);
            thisControl.CheckedChanged += (sender, e) =>
            {
                string _text = (!thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString());
                AddOrUpdateWizardAction(actionType, optionName, _text, label, thisControl.Checked.ToString(), execActionIfUnchecked);
                OnCheckedChanged?.Invoke(thisControl, thisControl.Checked);
            };
            // Disabling the checkbox removes its action, and enabling it registers the current
            // state again.
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    string _text = (!thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString());
                    AddOrUpdateWizardAction(actionType, optionName, _text, label, thisControl.Checked.ToString(), execActionIfUnchecked);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };
            pnlBody.Controls.Add(thisControl);
            _nextControlTop += thisControl.Height + CONTROL_SPACING;
        }

    }
}
