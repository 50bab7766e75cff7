/*
 * Helper half of the MilleMessage form: it parses field-requirement tags, reads per-region and
 * per-ASL settings, turns matched text in a LinkLabel into clickable links, fetches cloud data per
 * fiscal code, wraps database access and builds the pages of multi-page info messages. Every DB_
 * method works through the _dataManager field and returns null, an empty string or false when that
 * field is null; DB_Disconnetti sets it to null, so later DB_ calls do nothing. The two cloud
 * lookups share static dictionaries keyed by fiscal code, so their results outlive a single form.
 * The page builders read _pageIndex and _pageCount for the title and finish by adding the wizard
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MilleMessage
{
    /// <summary>
    /// Form for generic informational messages
    /// </summary>
    public partial class MilleMessage : Form
    {
        #region UTILITIES
        /// <summary>
        /// Returns the first matching tag on the control as (requirement, description); when no tag
        /// matches, it returns the default pair, with a null description.
        /// </summary>
        private KeyValuePair<WizardFieldRequirement, string> GetFirstFieldRequirement(Control control, string requirementType)
        {
            var tags = GetTagsWithFieldRequirement(control, requirementType);
            var res = new KeyValuePair<WizardFieldRequirement, string>();
            if (tags.Any()) res = GetFieldRequirement(tags?.First());
            return res;
        }

        /// <summary>
        /// Unlike the string overload, there is no emptiness check here: the control must carry at
        /// least one tag for the given types, or First throws.
        /// </summary>
        private KeyValuePair<WizardFieldRequirement, string> GetFirstFieldRequirement(Control control, params WizardFieldRequirement[] requirementTypes)
        {
            var tags = GetTagsWithFieldRequirement(control, requirementTypes);
            return GetFieldRequirement(tags?.First());
        }

        private KeyValuePair<WizardFieldRequirement, string> GetFieldRequirement(string tag)
        {
            KeyValuePair<WizardFieldRequirement, string> res = new KeyValuePair<WizardFieldRequirement, string>();
            if (tag != null)
            {
                // A tag has the form "<member>: description": the text before the first ":" must
                // be an exact enum member name, or Enum.Parse throws. The description starts after
                // the first ": ".
                WizardFieldRequirement fr = (WizardFieldRequirement)Enum.Parse(typeof(WizardFieldRequirement), tag.Substring(0, tag.IndexOf(":")));
                string description = tag.Substring(tag.IndexOf(": ") + 2);
                // The " (obbligatorio)" suffix is cut by its length from the end, so it is
                // expected to be last. For example, "…: Codice ASL (obbligatorio)" becomes "Codice
                // ASL".
                description = description.Contains(" (obbligatorio)") ? description.Substring(0, description.Length - " (obbligatorio)".Length) : description;
                res = new KeyValuePair<WizardFieldRequirement, string>(fr, description);
            }
            return res;
        }
        #endregion

        #region EVALUATION METHODS
        /// <summary>
        /// True only when the configured value for the user's region and ASL is exactly "yes"
        /// (case-sensitive); a missing value or a null millewin gives false.
        /// </summary>
        private static bool REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA(Elvetia.Millewin.Contract.IMillewin millewin)
        {
            bool authRequired = "yes".Equals(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                             "mw_gate",
                                             "ASSO_auth_req_per_servizio_ANAGRAFICA",
                                             millewin?.User?.CodiceRegione,
                                             millewin?.User?.CodiceAsl));
            return authRequired;
        }
        #endregion

        #region GET CURRENT STATUS METHODS
        /// <summary>
        /// Reads the region code from the registry, not from the database as DB_GetCurrentRegion
        /// does.
        /// </summary>
        internal string REG_GetRegioneFromRegister()
        {
            return Utility.Tools.GetRegionCodeFromRegistry();
        }
        #endregion

        #region DATA ACCESS METHODS

        /// <summary>
        /// Each tuple gives a regex pattern, the URL or action to run, and which occurrence
        /// (1-based) to link. Links are built only over the control's text as it is at call time,
        /// so the text must be set first. The click handler is subscribed on every call, so calling
        /// this twice on one control runs the action twice.
        /// </summary>
        private void ManageLinks(LinkLabel thisControl, List<(string toMatch, string urlO2Slide, int matchNum)> links, bool closeOnLink)
        {
            int linksNum = 0;

            if(links != null)
            {
                string toParse = thisControl.Text;

                foreach (var link in links)
                {
                    // Blank text or a blank URL skips the tuple. Such a tuple counts as no link at
                    // all.
                    if (!string.IsNullOrWhiteSpace(toParse) && !string.IsNullOrWhiteSpace(link.urlO2Slide)) 
                    {
                        int numMatchesToBuild = link.matchNum;

                        // Spaces in the pattern become \s*, so "clicca qui" also matches
                        // "clicca\nqui" or "cliccaqui" when the label wraps text. The rest of
                        // toMatch keeps its regex meaning.
                        Regex r = new Regex(link.toMatch.Replace(" ", @"\s*"));
                        MatchCollection matches = r.Matches(toParse);

                        // matchNum picks the occurrence: with three matches and matchNum 2, the
                        // second match's index is used; a matchNum above the match count gives -1
                        // and no link.
                        int start = numMatchesToBuild <= matches.Count ? matches[numMatchesToBuild - 1].Index : -1;

                        if (start >= 0)
                        {
                            // A LinkLabel starts with one link, so the first found link reuses it
                            // by resetting LinkArea and setting Links[0].LinkData; later ones are
                            // appended with their own data.
                            if (linksNum++ == 0)
                            {
                                thisControl.LinkArea = new LinkArea(start, matches[numMatchesToBuild - 1].Length);
                                thisControl.Links[0].LinkData = link.urlO2Slide;
                            }
                            else
                            {
                                thisControl.Links.Add(start, matches[numMatchesToBuild - 1].Length, link.urlO2Slide);
                            }
                        }
                    }
                }

                thisControl.LinkClicked += (sender, e) =>
                {
                    // Marks the clicked link visited before running its action, so the colour
                    // changes even if the action fails.
                    thisControl.Links[thisControl.Links.IndexOf(e.Link)].Visited = true;
                    try
                    {
                        // Any exception from the action is swallowed and shown only as a "page not
                        // found" warning.
                        ExecImmediateAction(e.Link.LinkData as string);
                    }
                    catch 
                    {
                        // The form is created TopMost, so it is pushed back before the warning box
                        // appears.
                        this.SendToBack();
                        MessageBox.Show("Pagina non trovata", "ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }

                    // After the action the form either closes or stays open behind other windows,
                    // as chosen by closeOnLink.
                    if (closeOnLink)
                        Close();

                    else
                        this.SendToBack();
                };
            }

            // With no link built, or a null list, LinkArea(0,0) leaves no text clickable instead
            // of the default link.
            if(linksNum == 0)
            {
                thisControl.LinkArea = new LinkArea(0, 0);
            }
        }
        #endregion

        #region ASSOCIATION eKeyLib INVOKER METHODS


        /// <summary>
        /// The cache is keyed by the fiscal code alone; cmg is not part of the key, so a later call
        /// with the same code returns the cached data whatever cmg it passes. The cached dictionary
        /// instance itself is returned to the caller.
        /// </summary>
        public static Dictionary<string, string> ASSO_GetUserDataFromCloud(string cf, string cmg, Elvetia.Millewin.Contract.IMillewin millewin)
        {
            Dictionary<string, string> resultDict = new Dictionary<string, string>();

            string key = cf;

            if (_userDataDictionary.ContainsKey(key))
            {
                resultDict = _userDataDictionary[key];
            }
            else
            {
                // The service base URL comes from the "ASSO_url_anagrafica" setting for the user's
                // region and ASL.
                string baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                 "mw_gate",
                                 "ASSO_url_anagrafica",
                                 millewin?.User?.CodiceRegione,
                                 millewin?.User?.CodiceAsl);
                resultDict = Utility.Tools.GetUserDataFromCloud(cf, cmg, baseUrl);
                // Only non-empty results are cached, so a null or empty answer is fetched again on
                // the next call.
                if (resultDict?.Count > 0) _userDataDictionary.Add(key, resultDict);
            }

            return resultDict;
        }

        /// <summary>
        /// Same cache-or-fetch pattern as ASSO_GetUserDataFromCloud, keyed by fiscal code in
        /// _addonListDictionary and using the "ASSO_url_lista_licenze" URL setting.
        /// </summary>
        public static List<(string CF, string RIFERMIP, string PI, string NumTEAMASL, string NumTEAMSTAR, string RIFERMIRU, string PAI_ASL)> ASSO_GetAddonListFromCloud(
                                               string cf,
                                               Elvetia.Millewin.Contract.IMillewin millewin)
        {
            List<(string CF, string RIFERMIP, string PI, string NumTEAMASL, string NumTEAMSTAR, string RIFERMIRU, string PAI_ASL)> addonList =
                new List<(string CF, string RIFERMIP, string PI, string NumTEAMASL, string NumTEAMSTAR, string RIFERMIRU, string PAI_ASL)>();

            string key = cf;

            if (_addonListDictionary.ContainsKey(key))
            {
                addonList = _addonListDictionary[key];
            }
            else
            {
                string baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                 "mw_gate",
                                 "ASSO_url_lista_licenze",
                                 millewin?.User?.CodiceRegione,
                                 millewin?.User?.CodiceAsl);
                addonList = Utility.Tools.GetAddonListFromCloud(cf, baseUrl);
                // As above, empty or null lists are not cached and will be requested again.
                if (addonList?.Count > 0) _addonListDictionary.Add(key, addonList);
            }

            return addonList;
        }
        #endregion

        #region DB ACCESS METHODS
        /// <summary>
        /// Builds connection parameters from the Mille DSN string and returns the ISTAT code of the
        /// first municipality the adapter finds for the name, or null when none is found.
        /// </summary>
        internal static string DB_GetIstatCodeFromDb(string name)
        {
            var p = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());

            using (var comuniAdapter = new MilleBridge.Adapter.ComuniAdapter(p))
            {
                var res = comuniAdapter.GetComuniFromDescrizione(name, true, "10");
                if (res.Count == 0) return null;
                return res[0].CodiceIstat;
            }
        }

        /// <summary>
        /// Reads chiave1 of the region option row and returns the first row. The raw row is
        /// stripped of double quotes and CR/LF characters, or an empty string is returned when
        /// there is no data manager.
        /// </summary>
        private string DB_GetCurrentRegion()
        {
            string sql = @"select chiave1 " +
                         "from elenco_tabelle " +
                         "where tabella = 'opzioni\\regione'";

            var res = _dataManager?.ExecuteSelect(sql);
            var asl = res != null ? res[0].Replace("\"", "").Replace("\r", "").Replace("\n", "") : string.Empty;

            return asl;
        }

        /// <summary>
        /// Picks the most frequent last three characters of the numeric ASL codes of holder users
        /// ("Titolare"). For example, codes 120201, 120201 and 120105 give "201". Ties go to the
        /// group met first, because OrderByDescending is stable. The result is null when there are
        /// no users or none qualify.
        /// </summary>
        private string DB_GetCurrentAsl()
        {
            var asl = DB_GetUsersList()?
                                       .Where(u => u.Tipo.Equals(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Titolare)
                                                        && !string.IsNullOrWhiteSpace(u.CodiceAsl)
                                                        && u.CodiceAsl.Trim().Length >= 3
                                                        && Utility.GenericUtils.IsNumeric(u.CodiceAsl))
                                       .Select(u => u.CodiceAsl.Substring(u.CodiceAsl.Length - 3))
                                       .GroupBy(a => a)
                                       .OrderByDescending(g => g.Count())
                                       .Select(g => g.Key)
                                       .FirstOrDefault();

            return asl;
        }

        private Beans.IUser DB_GetCurrentUser()
        {
            return _dataManager?.User;
        }

        /// <summary>
        /// Returns null without a data manager. Without the filter, it returns every user the data
        /// manager lists.
        /// </summary>
        private List<Beans.User> DB_GetUsersList(bool applyLoginDateFilter = false)
        {
            List<Beans.User> listaUtenti = null;

            if (_dataManager != null)
            {
                listaUtenti = _dataManager.GetListaUtenti();

                if (applyLoginDateFilter)
                {
                    // Month windows per user type come from the settings for the current region
                    // and ASL. A missing or non-integer value falls back to 36 months for holders
                    // and substitutes and 12 for collaborators.
                    int monthLimitTitolari = int.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                             "mw_gate",
                                             "WIZARD_NEW_USER_filtra_titolari_associati_non_loggati_negli_ultimi_N_mesi",
                                             _dataManager?.User?.CodiceRegione,
                                             _dataManager?.User?.CodiceAsl),
                                             out int monthLimitTitolariRes) ? monthLimitTitolariRes : 36;

                    int monthLimitSostituti = int.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                             "mw_gate",
                                             "WIZARD_NEW_USER_filtra_sostituti_associati_non_loggati_negli_ultimi_N_mesi",
                                             _dataManager?.User?.CodiceRegione,
                                             _dataManager?.User?.CodiceAsl),
                                             out int monthLimitSostitutiRes) ? monthLimitSostitutiRes : 36;

                    int monthLimitCollaboratori = int.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForASL(
                                             "mw_gate",
                                             "WIZARD_NEW_USER_filtra_collaboratori_associati_non_loggati_negli_ultimi_N_mesi",
                                             _dataManager?.User?.CodiceRegione,
                                             _dataManager?.User?.CodiceAsl),
                                             out int monthLimitCollaboratoriRes) ? monthLimitCollaboratoriRes : 12;

                    // The SQL keeps user ids with an access-log entry inside the window for their
                    // type. Users whose type is not T, S or C never match. Only integers are
                    // interpolated into the query.
                    string sqlRecentlyLoggedUsers =
                                    "SELECT DISTINCT u.userid FROM users u JOIN log_accessi l ON u.userid = l.userid " +
                                    $"WHERE (u.tipo_utente = 'T' AND l.data_upd >= NOW() - INTERVAL '{monthLimitTitolari} month') " +
                                    $"OR    (u.tipo_utente = 'S' AND l.data_upd >= NOW() - INTERVAL '{monthLimitSostituti} month') " +
                                    $"OR    (u.tipo_utente = 'C' AND l.data_upd >= NOW() - INTERVAL '{monthLimitCollaboratori} month') ";

                    // Raw rows carry quotes and CR characters, which are stripped so they compare
                    // equal to IdMw.IdStr.
                    var recentlyLoggedUserids = _dataManager.ExecuteSelect(sqlRecentlyLoggedUsers).
                    Select(r => r.Replace("\"", string.Empty).Replace("\r", string.Empty)).ToList();

                    listaUtenti = listaUtenti.Where(
                                     u => recentlyLoggedUserids.Contains(u.IdMw.IdStr)
                                     ).ToList(); ;
                }
            }

            return listaUtenti;
        }

        private string DB_GetOpzione(Beans.TipoOpzione type, string name)
        {
            return _dataManager?.GetOpzione(type, name);
        }

        private void DB_SetOpzione(Beans.TipoOpzione type, string name, string value)
        {
            _dataManager?.SetOpzione(type, name, value);
        }

        /// <summary>
        /// After this call the form keeps no data manager, and every DB_ method becomes a no-op or
        /// returns its empty value.
        /// </summary>
        private void DB_Disconnetti()
        {
            if (_dataManager != null)
                _dataManager.Disconnetti();

            _dataManager = null;
        }

        /// <summary>
        /// Minimizes the form and starts the insert on a background task without waiting for it.
        /// The return value says only whether a data manager existed, not whether the insert
        /// succeeded.
        /// </summary>
        private bool DB_AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente)
        {
            if (_dataManager != null)
            {
                WindowState = FormWindowState.Minimized;
                System.Threading.Tasks.Task.Factory.StartNew(() => _dataManager.AddMessaggioAzioneVisualModal(messaggioOAzione, idPerMittente, subIdPerMittente));
            }
            return _dataManager != null;
        }

        /// <summary>
        /// Without a data manager, result is null and the method returns false. Callers should
        /// check the return value before using result.
        /// </summary>
        private bool DB_ExecuteSelect(string sql, out List<string> result)
        {
            result = _dataManager?.ExecuteSelect(sql);
            return _dataManager != null;
        }
        #endregion

        #region EXPOSED METHODS
        /// <summary>
        /// Verifica la temporaneità dello shown.
        /// </summary>
        public bool IsRequestedToHideThisMessage()
        {
            // True only when the "Non mostrare più" checkbox is both shown and ticked; a hidden
            // checkbox never counts.
            return chkHideThisMessage.Visible && chkHideThisMessage.Checked;
        }

        public string GetEventualPostAction()
        {
            return _eventualPostAction;
        }
        #endregion

        #region MULTI PAGE METHODS
        /// <summary>
        /// parameters[0] chooses the variant. A value starting with "SARDEGNA" sets the title
        /// prefix "SARDEGNA". Exactly "SARDEGNA_FIRMA" switches to the signing certificate, with
        /// the name-based text and images. Any other value appears in the title and uses the
        /// authentication, fiscal-code variant. The width comes from the first slide image plus 120
        /// on every page, so all pages keep the same width.
        /// </summary>
        private void SetPageForMultiInfoCertificateSelection(MilleMessageType milleMessageType, params string[] parameters)
        {
            var nsiOrNsisar = parameters?[0]?.StartsWith("SARDEGNA") == true ? "SARDEGNA" : parameters?[0];
            var authOrSignSardegna = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? "di firma" : "di autenticazione";
            var nsiName = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? "con il tuo NOME e COGNOME e la data di scadenza della tua CNS" : "con il tuo CODICE FISCALE e la data di scadenza della tua CNS";
            var certificateSel1SlideUrlImg = Properties.Resources.certificate_selection_1;
            var certificateSel3SlideUrlImg = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? Properties.Resources.certificate_selection_3_NOME : Properties.Resources.certificate_selection_3_CF;
            var certificateSel4SlideUrlImg = parameters?[0]?.Equals("SARDEGNA_FIRMA") == true ? Properties.Resources.certificate_selection_4_NOME : Properties.Resources.certificate_selection_4_CF;
            Width = certificateSel1SlideUrlImg.Width + 120;

            AddTitle($"{nsiOrNsisar}: scelta del certificato {authOrSignSardegna} ({_pageIndex} di {_pageCount})", IconType.INFO);
            // Each page type adds its own step text and screenshot; any other type gets only the
            // title and the wizard buttons.
            switch (milleMessageType)
            {
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___1:
                    AddLabel("Per accedere ai servizi regionali devi selezionare il tuo certificato " + authOrSignSardegna.ToUpper() + "." + Environment.NewLine + Environment.NewLine + "Nella finestra ''Certificati'' che si aprirà, segui questi semplici passi:" + Environment.NewLine + Environment.NewLine + "1) clicca su ''Altre opzioni'':");
                    AddPictureBox(certificateSel1SlideUrlImg);
                    break;
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___2:
                    AddLabel("2) scorri i certificati che verranno mostrati e clicca sul certificato " + nsiName + ":");
                    AddPictureBox(certificateSel3SlideUrlImg);
                    break;
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___3:
                    AddLabel("3) clicca sul tasto ''OK'':");
                    AddPictureBox(certificateSel4SlideUrlImg);
                    break;
            }

            AddWizardButtons();
        }

        /// <summary>
        /// Three-page demo of the wizard navigation: each page adds only a label naming the button
        /// to press.
        /// </summary>
        private void SetPageForMultiInfoDemo(MilleMessageType milleMessageType, params string[] parameters)
        {
            AddTitle($"DEMO info a pagine multiple ({_pageIndex} di {_pageCount})", IconType.INFO);
            switch (milleMessageType)
            {
                case MilleMessageType.MULTI_INFO_DEMO___1:
                    AddLabel("Clicca sul tasto ''Avanti'' (1)");
                    break;
                case MilleMessageType.MULTI_INFO_DEMO___2:
                    AddLabel("Clicca sul tasto ''Avanti'' (2)");
                    break;
                case MilleMessageType.MULTI_INFO_DEMO___3:
                    AddLabel("Clicca sul tasto ''Fine'' (3)");
                    break;
            }

            AddWizardButtons();
        }
        #endregion

        // AUTO GEN CODE
        #region GENERATED CODE
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components, and is disposed only on explicit
            // disposal.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MilleMessage));
            this.SAMPLE_lblIcon = new System.Windows.Forms.Label();
            this.pnlOkButton = new System.Windows.Forms.Panel();
            this.btnOk = new System.Windows.Forms.Button();
            this.pnlWizardButtons = new System.Windows.Forms.Panel();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.pnlCustomButtons = new System.Windows.Forms.Panel();
            this.pnlBody = new System.Windows.Forms.Panel();
            this.SAMPLE_label_2 = new System.Windows.Forms.Label();
            this.SAMPLE_pictureBox = new System.Windows.Forms.PictureBox();
            this.SAMPLE_label_1 = new System.Windows.Forms.Label();
            this.pnlHideThisMessage = new System.Windows.Forms.Panel();
            this.chkHideThisMessage = new System.Windows.Forms.CheckBox();
            this.pnlOkButton.SuspendLayout();
            this.pnlWizardButtons.SuspendLayout();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SAMPLE_pictureBox)).BeginInit();
            this.pnlHideThisMessage.SuspendLayout();
            this.SuspendLayout();
            // 
            // SAMPLE_lblIcon
            // 
            this.SAMPLE_lblIcon.Image = global::MilleMessage.Properties.Resources.lightbulb_32x32;
            this.SAMPLE_lblIcon.Location = new System.Drawing.Point(0, 0);
            this.SAMPLE_lblIcon.Name = "SAMPLE_lblIcon";
            this.SAMPLE_lblIcon.Size = new System.Drawing.Size(ICON_WIDTH, ICON_WIDTH);
            this.SAMPLE_lblIcon.TabIndex = 6;
            this.SAMPLE_lblIcon.Visible = false;
            // 
            // pnlOkButton
            // 
            this.pnlOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlOkButton.Controls.Add(this.btnOk);
            this.pnlOkButton.Location = new System.Drawing.Point(0, 320);
            this.pnlOkButton.Name = "pnlOkButton";
            this.pnlOkButton.Size = new System.Drawing.Size(640, 40);
            this.pnlOkButton.TabIndex = 7;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnOk.Location = new System.Drawing.Point(550, 10);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.BtnOk_Click);
            // 
            // pnlWizardButtons
            // 
            this.pnlWizardButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlWizardButtons.Controls.Add(this.btnPrevious);
            this.pnlWizardButtons.Controls.Add(this.btnNext);
            this.pnlWizardButtons.Location = new System.Drawing.Point(0, 320);
            this.pnlWizardButtons.Name = "pnlWizardButtons";
            this.pnlWizardButtons.Size = new System.Drawing.Size(640, 40);
            this.pnlWizardButtons.TabIndex = 9;
            this.pnlWizardButtons.Visible = false;
            //
            // btnPrevious
            // 
            this.btnPrevious.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnPrevious.Location = new System.Drawing.Point(410, 10);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Size = new System.Drawing.Size(100, 23);
            this.btnPrevious.TabIndex = 10;
            this.btnPrevious.Text = "< Indietro";
            this.btnPrevious.UseVisualStyleBackColor = true;
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            //
            // btnNext
            // 
            this.btnNext.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnNext.Location = new System.Drawing.Point(525, 10);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(100, 23);
            this.btnNext.TabIndex = 8;
            this.btnNext.Text = "Avanti >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            //
            // pnlCustomButtons
            // 
            this.pnlCustomButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlCustomButtons.Location = new System.Drawing.Point(0, 320);
            this.pnlCustomButtons.Name = "pnlCustomButtons";
            this.pnlCustomButtons.Size = new System.Drawing.Size(640, 40);
            this.pnlCustomButtons.TabIndex = 9;
            this.pnlCustomButtons.Visible = false;
            // 
            // pnlBody
            // 
            this.pnlBody.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.pnlBody.BackColor = System.Drawing.SystemColors.Control;
            this.pnlBody.Controls.Add(this.SAMPLE_label_2);
            this.pnlBody.Controls.Add(this.SAMPLE_pictureBox);
            this.pnlBody.Controls.Add(this.SAMPLE_label_1);
            this.pnlBody.Location = new System.Drawing.Point(80, 0);
            this.pnlBody.Name = "pnlBody";
            this.pnlBody.Size = new System.Drawing.Size(562, 300);
            this.pnlBody.TabIndex = 10;
            // 
            // SAMPLE_label_2
            // 
            this.SAMPLE_label_2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.SAMPLE_label_2.Location = new System.Drawing.Point(0, 220);
            this.SAMPLE_label_2.Name = "SAMPLE_label_2";
            this.SAMPLE_label_2.Padding = new System.Windows.Forms.Padding(0, 25, 60, 25);
            this.SAMPLE_label_2.Size = new System.Drawing.Size(555, 77);
            this.SAMPLE_label_2.TabIndex = 6;
            this.SAMPLE_label_2.Text = "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare gli ultimi d" +
    "ati scaricati relativi ai tuoi assistiti." + Environment.NewLine;
            this.SAMPLE_label_2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SAMPLE_label_2.Visible = false;
            // 
            // SAMPLE_pictureBox
            // 
            this.SAMPLE_pictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SAMPLE_pictureBox.ErrorImage = null;
            this.SAMPLE_pictureBox.Image = ((System.Drawing.Image)(resources.GetObject("SAMPLE_pictureBox.Image")));
            this.SAMPLE_pictureBox.InitialImage = null;
            this.SAMPLE_pictureBox.Location = new System.Drawing.Point(0, 114);
            this.SAMPLE_pictureBox.Name = "SAMPLE_pictureBox";
            this.SAMPLE_pictureBox.Size = new System.Drawing.Size(524, 100);
            this.SAMPLE_pictureBox.TabIndex = 5;
            this.SAMPLE_pictureBox.TabStop = false;
            this.SAMPLE_pictureBox.Visible = false;
            // 
            // SAMPLE_label_1
            // 
            this.SAMPLE_label_1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.SAMPLE_label_1.Location = new System.Drawing.Point(0, 0);
            this.SAMPLE_label_1.Name = "SAMPLE_label_1";
            this.SAMPLE_label_1.Padding = new System.Windows.Forms.Padding(0, 25, 60, 25);
            this.SAMPLE_label_1.Size = new System.Drawing.Size(555, 115);
            this.SAMPLE_label_1.TabIndex = 4;
            this.SAMPLE_label_1.Text = resources.GetString("SAMPLE_label_1.Text");
            this.SAMPLE_label_1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SAMPLE_label_1.Visible = false;
            // 
            // pnlHideThisMessage
            // 
            this.pnlHideThisMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlHideThisMessage.Controls.Add(this.chkHideThisMessage);
            this.pnlHideThisMessage.Location = new System.Drawing.Point(0, 300);
            this.pnlHideThisMessage.Name = "pnlHideThisMessage";
            this.pnlHideThisMessage.Size = new System.Drawing.Size(645, 24);
            this.pnlHideThisMessage.TabIndex = 11;
            this.pnlHideThisMessage.Visible = false;
            // 
            // chkHideThisMessage
            // 
            this.chkHideThisMessage.AutoSize = true;
            this.chkHideThisMessage.Font = new System.Drawing.Font("Verdana", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkHideThisMessage.Location = new System.Drawing.Point(258, 4);
            this.chkHideThisMessage.Name = "chkHideThisMessage";
            this.chkHideThisMessage.Size = new System.Drawing.Size(139, 17);
            this.chkHideThisMessage.TabIndex = 5;
            this.chkHideThisMessage.Text = "Non mostrare più";
            this.chkHideThisMessage.UseVisualStyleBackColor = true;
            // 
            // MilleMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(644, 361);

            this.Controls.Add(this.pnlHideThisMessage);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.SAMPLE_lblIcon);
            this.Controls.Add(this.pnlOkButton);
            this.Controls.Add(this.pnlWizardButtons);
            this.Controls.Add(this.pnlCustomButtons);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MilleMessage";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SUGGERIMENTO - Icona 'Dati scaricati'";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MilleMessage_FormClosed);
            this.Load += new System.EventHandler(this.MilleMessage_Load);
            this.pnlOkButton.ResumeLayout(false);
            this.pnlWizardButtons.ResumeLayout(false);
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SAMPLE_pictureBox)).EndInit();
            this.pnlHideThisMessage.ResumeLayout(false);
            this.pnlHideThisMessage.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion Windows Form Designer generated code
    }
}
