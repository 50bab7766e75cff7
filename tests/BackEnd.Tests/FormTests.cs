/*
 * Drives the message form in-process against the test database, through its WinForms controls. The
 * constructor writes registry values the form reads and seeds a user, a region option, an
 * access-log row and a municipality; Dispose closes every open form and deletes those rows again.
 * Open shows a form and pumps messages, returning null when the form disposed itself while
 * loading. Next clicks Next while a timer closes any message box and captures its text through
 * reflection. Multi-page flows pass one actions dictionary and one reports dictionary by ref to
 * every page, so choices made on one page are visible to later pages and to the final assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elvetia.Millewin.Host;
using MilleMessage;
using Xunit;
using MM = MilleMessage.MilleMessage;

namespace BackEnd.Tests
{
    /// <summary>
    /// The MilleMessage form (005) as the example opens it: non-modal, with the stand-in host
    /// (stubs/Host) on the test database; run under xvfb-run. Each test closes its own forms.
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Deletes every row the constructor inserts, keyed on the test user id, the region option
        /// row and the municipality code. It runs before the inserts, so rows left by an
        /// interrupted earlier run cannot collide with them, and again in Dispose.
        /// </summary>
        const string Cleanup = "DELETE FROM users WHERE userid = 'FORMT01'; DELETE FROM user_opzioni WHERE userid = 'FORMT01'; " +
                               "DELETE FROM log_accessi WHERE userid = 'FORMT01'; DELETE FROM elenco_tabelle WHERE tabella = 'opzioni\\regione'; DELETE FROM comu_diz WHERE code1 = '058091';";
        /// <summary>
        /// One host per test instance, created with the same user id the seeded rows use; forms of
        /// the same test share it, and the link test reads the requests it collected.
        /// </summary>
        readonly HostMillewin host = new HostMillewin(Db.Params(), "FORMT01");

        public FormTests()
        {
            // Must run before the inserts below, because the constructor inserts into log_accessi.
            new MilleBridge.Queue.QueueConsumerDao(Db.Params()).CheckDb(); // creates log_accessi
            // a value missing under an existing mw_gate key would go through rgregole.dll (Windows only)
            foreach (var kv in new[] { "ASSO_auth_req_per_servizio_ANAGRAFICA=no", "WIZARD_NEW_USER_filtra_titolari_associati_non_loggati_negli_ultimi_N_mesi=36",
                                       "WIZARD_NEW_USER_filtra_sostituti_associati_non_loggati_negli_ultimi_N_mesi=36", "WIZARD_NEW_USER_filtra_collaboratori_associati_non_loggati_negli_ultimi_N_mesi=12" })
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Elvetia-Dedalus\mw_gate", kv.Split('=')[0], kv.Split('=')[1]);
            Db.WriteDsn();   // the city check reads the database from freenetsrv.ini, as in the host program
            // The access-log row is stamped now(), so the seeded holder falls inside the "not
            // logged in for N months" windows set in the registry above; the wizard's ASSOCIATI
            // page is expected to list that holder.
            Db.Exec(Cleanup + "INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni\\regione', '120'); " +
                    "INSERT INTO users (userid, nomepass, nomeuser, cognomeuser, tipo_utente, ut_cf, ut_usl) VALUES ('FORMT01', 'mrossi', 'MARIO', 'Rossi', 'T', 'RSSMRA80A01H501U', '120201'); " +
                    "INSERT INTO log_accessi (userid, data_upd) VALUES ('FORMT01', now()); " +
                    "INSERT INTO comu_diz (code1, tipo, code2, code4, code6, code7, dbvdescr) VALUES ('058091', '10', 'RM', '120', '00100', 'H501', 'ROMA');");
        }

        public void Dispose()
        {
            // OpenForms is copied with ToList first, because closing a form removes it from the
            // collection and enumerating it live would throw.
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            // Runs after the forms are closed, so no form still open can write rows after the
            // cleanup.
            Db.Exec(Cleanup);
        }

        /// <summary>
        /// Show raises Load, and DoEvents lets the form finish its startup. A form that decides not
        /// to appear, for example after "don't show again" was ticked, is already disposed at that
        /// point, so tests can assert null.
        /// </summary>
        static MM Open(MM f)
        {
            // Non-modal Show, so control returns here and the test can drive the form's controls
            // directly.
            f.Show();
            Application.DoEvents();
            return f.IsDisposed ? null : f;
        }

        /// <summary>
        /// Searches all nested controls by name; Single throws when the name is missing or appears
        /// twice, so a renamed control fails the test at once instead of being skipped.
        /// </summary>
        static T Find<T>(Control f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

        /// <summary>The texts on the page, blanks collapsed (labels are justified with extra spaces).</summary>
        static string Body(MM f) => Regex.Replace(string.Join(" ", Find<Panel>(f, "pnlBody").Controls.Cast<Control>().Select(c => c.Text)), @"\s+", " ");

        /// <summary>
        /// Clicks Next; returns the text of the last message box the form opens (closed by a timer without an answer),
        /// null if none. TopMostMessageBox's owner window is no message box: it closes by itself.
        /// </summary>
        static string Next(MM f)
        {
            // Stays null when no message box appeared; when several boxes appear in turn, each one
            // overwrites it, so the last text wins.
            string warning = null;
            // A WinForms timer ticks on the UI thread, and it still ticks while a modal message
            // box runs its own message loop. That is what lets the click below return: the tick
            // closes the box that PerformClick is waiting on.
            using (var t = new Timer { Interval = 50 })
            {
                t.Tick += (s, e) =>
                {
                    // Forms of type MM are excluded, so neither the form under test nor any other
                    // wizard page is closed here; ToList again protects the enumeration from
                    // Close.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(o => !(o is MM)).ToList())
                    {
                        // Message boxes are recognised by their private msgbox_text field; the
                        // null-conditional yields null for any form type that lacks the field.
                        var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                        // Such forms are left alone; per the summary, the owner window closes by
                        // itself.
                        if (text == null) continue;
                        warning = text;
                        box.Close();
                    }
                };
                // Started before the click, because PerformClick does not return while a modal box
                // is open.
                t.Start();
                Find<Button>(f, "btnNext").PerformClick();
            }
            // Pumps the messages left after the click, so the close and dispose of the form have
            // finished before callers check IsDisposed.
            Application.DoEvents();
            return warning;
        }

        [Fact]
        public void TipInfoAndPromo_DontShowAgainKeptForNextOpening()
        {
            // Each entry holds a message type, the parameters the constructor takes for it, the
            // expected window title and a fragment of the body text.
            var messages = new (MilleMessageType type, string[] p, string title, string text)[]
            {
                (MilleMessageType.MILLE_IMPORTER_NEW_ICON, new[] { "TO_VIEW" }, "MILLEWIN SUGGERIMENTI - Icona 'Dati scaricati'", "aggiornare le vaccinazioni"),
                (MilleMessageType.AOSTA_NUOVI_SERVIZI_ANAGRAFICI, new string[0], "MILLEWIN INFO - Servizi anagrafici regionali", "video tutorial"),
                (MilleMessageType.PROMO_WIZARD_NEW_USER, new[] { "C" }, "MILLEWIN SUGGERIMENTI - Creazione Nuovo utente", "menu Utente -> Nuovo Utente"),
            };
            foreach (var m in messages)
            {
                // First opening: shown, with the hide choice unticked.
                var f = Open(new MM(m.type, host, m.p));
                Assert.Equal(m.title, f.Text);
                Assert.Contains(m.text, Body(f));
                Assert.False(f.IsRequestedToHideThisMessage());
                f.Close();
                // closed without the choice: it shows again; with it, it closes itself at the next opening
                f = Open(new MM(m.type, host, m.p));
                // Set directly rather than clicked; IsRequestedToHideThisMessage reads the
                // checkbox state.
                Find<CheckBox>(f, "chkHideThisMessage").Checked = true;
                Assert.True(f.IsRequestedToHideThisMessage());
                f.Close();
                // The third opening returns null: the choice ticked on the second opening was kept
                // when that form closed.
                Assert.Null(Open(new MM(m.type, host, m.p)));
            }
        }

        /// <summary>The two update notices hand back their own buttons (pnlCustomButtons) and the post action the clicked one sets.</summary>
        [Theory]
        [InlineData(MilleMessageType.DRARIDOR_FORCED_UPD_WITH_CHOICE, "Aggiorna")]
        [InlineData(MilleMessageType.DRARIDOR_FORCED_UPD_WITHOUT_CHOICE, "Aggiorna adesso")]
        public void UpdateNotices_CustomButtonsAndPostAction(MilleMessageType type, string update)
        {
            // The body is passed as an RTF string.
            var f = Open(new MM(type, host, @"{\rtf1 novita}", "5", "no"));
            // Sorted by TabIndex, so the comparison follows tab order rather than the order in
            // which the buttons were added to the panel.
            var buttons = Find<Panel>(f, "pnlCustomButtons").Controls.OfType<Button>().OrderBy(b => b.TabIndex).ToList();
            Assert.Equal(new[] { "Chiudi", update }, buttons.Select(b => b.Text));
            // Before any click the post action is this default string.
            Assert.Equal("SET_POST_ACTION=nothing", f.GetEventualPostAction());
            // The second button is the update one: clicking it disposes the form and switches the
            // post action to doUpdate.
            buttons[1].PerformClick();
            Assert.True(f.IsDisposed);
            Assert.Equal("doUpdate", f.GetEventualPostAction());
        }

        [Theory]
        [InlineData("MULTI_INFO_DEMO___", "", "DEMO info a pagine multiple", "Clicca sul tasto ''Avanti'' (2)")]
        [InlineData("MULTI_INFO_CERTIFICATE_SELECTION___", "SARDEGNA_FIRMA", "SARDEGNA: scelta del certificato di firma", "NOME e")]
        [InlineData("MULTI_INFO_CERTIFICATE_SELECTION___", "NSIS", "NSIS: scelta del certificato di autenticazione", "CODICE FISCALE")]
        public void MultiInfoPages_InTurn(string prefix, string param, string title, string page2)
        {
            // Pages are chosen by enum name prefix and kept in Enum.GetValues order, which sorts
            // by underlying value, so the page order follows the enum declaration values.
            var pages = Enum.GetValues(typeof(MilleMessageType)).Cast<MilleMessageType>().Where(t => t.ToString().StartsWith(prefix)).ToList();
            var actions = new Dictionary<string, string>();
            var reports = new Dictionary<string, KeyValuePair<string, string>>();
            // Each prefix must match exactly three members; a fourth would make the loop's titles
            // "(i di 3)" wrong.
            Assert.Equal(3, pages.Count);
            for (int i = 1; i <= 3; i++)
            {
                // The constructor takes the 1-based page number and the page total; the title
                // shows them as "(i di 3)".
                var f = Open(new MM(pages[i - 1], host, i, 3, ref actions, ref reports, param));
                Assert.Equal($"MILLEWIN INFO - {title} ({i} di 3)", f.Text);
                if (i == 2) Assert.Contains(page2, Body(f));
                // Previous is hidden only on page 1.
                Assert.Equal(i > 1, Find<Button>(f, "btnPrevious").Visible);
                // Only the last page labels Next as "Fine".
                Assert.Equal(i == 3 ? "Fine" : "Avanti >", Find<Button>(f, "btnNext").Text);
                if (i == 2)
                {
                    // Previous closes the page with DialogResult.No. The test then reopens the
                    // same page, so the Next path below is still checked on page 2.
                    Find<Button>(f, "btnPrevious").PerformClick();
                    Assert.Equal(DialogResult.No, f.DialogResult);
                    f = Open(new MM(pages[i - 1], host, i, 3, ref actions, ref reports, param));
                }
                // A page that passes raises no message box, and it closes with DialogResult.Yes.
                Assert.Null(Next(f));
                Assert.True(f.IsDisposed);
                Assert.Equal(DialogResult.Yes, f.DialogResult);
            }
        }

        /// <summary>
        /// The wizard page by page; a short tax code asks "Proseguire comunque?" (closed unanswered: the page goes on),
        /// the city is looked up in comu_diz, the date of birth is a ticked picker. In LOMBARDIA a substitute must
        /// answer the smartcard question, a radio group.
        /// </summary>
        [Theory]
        [InlineData("120", "LAZIO")]
        [InlineData("030", "LOMBARDIA")]
        public void NewUserWizard_PagesRequirementsActionsAndReport(string region, string regionName)
        {
            // The region option seeded as '120' is switched to the case's region code before any
            // page opens.
            Db.Exec($"UPDATE elenco_tabelle SET chiave1 = '{region}' WHERE tabella = 'opzioni\\regione'");
            // Maps a page name to (control name, value) pairs, which are filled just before that
            // page's final Next. A ComboBox gets SelectedItem, so its value must be one of the
            // list's items.
            var values = new Dictionary<string, string[]>
            {
                ["TIPO_UTENTE"] = new[] { "SET_ATTRIBUTO_UTENTE -> tipo_utente", "Sostituto" },
                ["DATI_IDENTIFICATIVI"] = new[] { "SET_ATTRIBUTO_UTENTE -> ut_cf", "BNCLRA85B41F205X" },
                ["DATI_ANAGRAFICI"] = new[] { "SET_ATTRIBUTO_UTENTE -> nomeuser", "laura", "SET_ATTRIBUTO_UTENTE -> cognomeuser", "bianchi" },
                ["RECAPITI"] = new[] { "SET_ATTRIBUTO_UTENTE -> email", "l.bianchi@example.org" },
                ["CREDENZIALI_MILLEWIN"] = new[] { "CREA_UTENTE_MILLEWIN -> Millewin", "lbianchi" },
            };
            // The same prefix selection as in the multi-info test; the wizard is expected to have
            // nine pages.
            var pages = Enum.GetValues(typeof(MilleMessageType)).Cast<MilleMessageType>().Where(t => t.ToString().StartsWith("WIZARD_NEW_USER___")).ToList();
            var actions = new Dictionary<string, string>();
            var reports = new Dictionary<string, KeyValuePair<string, string>>();
            Assert.Equal(9, pages.Count);
            for (int i = 0; i < pages.Count; i++)
            {
                // The page name is the enum name after the prefix, for example
                // WIZARD_NEW_USER___FINE gives FINE.
                var page = pages[i].ToString().Substring("WIZARD_NEW_USER___".Length);
                var f = Open(new MM(pages[i], host, i + 1, pages.Count, ref actions, ref reports));
                Assert.Equal($"MILLEWIN PROCEDURA GUIDATA - Configurazione nuovo utente ({i + 1} di 9)", f.Text);
                // A 15-character tax code, one short of the full 16, asks for confirmation. The
                // box is closed without an answer, and the page still moves on and disposes. The
                // page is then reopened so that the 16-character value from the map is stored.
                if (page == "DATI_IDENTIFICATIVI")
                {
                    Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> ut_cf").Text = "BNCLRA85B41F205";
                    Assert.EndsWith("Proseguire comunque?", Next(f));
                    Assert.True(f.IsDisposed);
                    f = Open(new MM(pages[i], host, i + 1, pages.Count, ref actions, ref reports));
                }
                if (page == "DATI_ANAGRAFICI")
                {
                    // Both name fields are empty at this point, so both are listed, and the page
                    // stays open.
                    Assert.Equal("Valorizzare tutti i campi obbligatori:" + Environment.NewLine + Environment.NewLine + " - Nome" + Environment.NewLine + " - Cognome", Next(f));
                    Assert.False(f.IsDisposed);
                    var birth = Find<DateTimePicker>(f, "SET_ATTRIBUTO_UTENTE -> nascita");
                    // The picker must be ticked, otherwise the date does not count as set.
                    birth.Checked = true;
                    birth.Value = new DateTime(1985, 2, 1);
                    birth.Enabled = false;
                    birth.Enabled = true;   // queued again as yyyy-MM-dd
                }
                if (page == "RECAPITI")
                {
                    // With both fields wrong, the first message lists only the unknown city. After
                    // the city is corrected, the email error appears on the next try. The valid
                    // email is entered later from the map.
                    Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> citta").Text = "Romma";
                    Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> email").Text = "l.bianchi@";
                    Assert.Equal("Correggere i seguenti errori:" + Environment.NewLine + Environment.NewLine + " - 'Romma' non è un comune conosciuto", Next(f));
                    Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> citta").Text = "Roma";
                    Assert.Equal("Correggere i seguenti errori:" + Environment.NewLine + Environment.NewLine + " - indirizzo email non valido", Next(f));
                    Assert.False(f.IsDisposed);
                }
                if (page == "ADDON_ATTIVI")
                {
                    // The smartcard radio group exists only for region 030.
                    var smartcard = f.Controls.Find("SET_OPZIONE_DI_UTENTE -> no_credenziali", true);
                    Assert.Equal(region == "030", smartcard.Any());
                    if (smartcard.Any())
                    {
                        Assert.Equal("Valorizzare tutti i campi obbligatori:" + Environment.NewLine + Environment.NewLine + " - smartcard personale", Next(f));
                        // The radio button tagged "1" records "1" for no_credenziali.
                        smartcard.Single().Controls.OfType<RadioButton>().Single(rb => "1".Equals(rb.Tag)).Checked = true;
                    }
                }
                // The seeded holder's ut_usl is '120201'; this page shows '201' in both regions.
                if (page == "DATI_PERSONALI") Assert.Equal("201", Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> ut_usl").Text);
                if (page == "ASSOCIATI") Assert.Contains("Mario ROSSI (Titolare)", Body(f));
                if (page == "FINE")
                {
                    Assert.Equal("Fine", Find<Button>(f, "btnNext").Text);
                    Assert.Contains("Nome utente = lbianchi", Body(f));
                }
                // Filled after the page-specific steps, so these values overwrite any test input
                // left in the fields.
                if (values.TryGetValue(page, out var v))
                    for (int j = 0; j < v.Length; j += 2)
                    {
                        var c = f.Controls.Find(v[j], true).Single();
                        if (c is ComboBox cb) cb.SelectedItem = v[j + 1]; else c.Text = v[j + 1];
                    }
                // Every page must end with no message box, and the page name is passed so a
                // failure says which page stayed open.
                Assert.Null(Next(f));
                Assert.True(f.IsDisposed, page);
            }
            // The combo text "Sostituto" is recorded as the code "S".
            Assert.Equal("S", actions["SET_ATTRIBUTO_UTENTE -> tipo_utente"]);
            Assert.Equal("bianchi", actions["SET_ATTRIBUTO_UTENTE -> cognomeuser"]);
            // The regione choice holds the region name that matches the code set at the start.
            Assert.Equal(regionName, actions["REMEMBER_CHOICE -> regione"]);
            Assert.Equal("1985-02-01", actions["SET_ATTRIBUTO_UTENTE -> nascita"]);
            Assert.Equal("Roma", actions["SET_ATTRIBUTO_UTENTE -> citta"]);
            // The no_credenziali action is recorded only in region 030; elsewhere the key is
            // absent.
            Assert.Equal(region == "030" ? "1" : null, actions.TryGetValue("SET_OPZIONE_DI_UTENTE -> no_credenziali", out var noCred) ? noCred : null);
            Assert.Equal("lbianchi", actions["CREA_UTENTE_MILLEWIN -> Millewin"]);
            // con_ricettario is recorded as "0" without the test setting it, while ut_pi is never
            // recorded.
            Assert.Equal("0", actions["SET_OPZIONE_DI_UTENTE -> con_ricettario"]);
            Assert.False(actions.ContainsKey("SET_ATTRIBUTO_UTENTE -> ut_pi"));
            // A report entry pairs a display label with the value entered.
            Assert.Equal(new KeyValuePair<string, string>("E-mail", "l.bianchi@example.org"), reports["SET_ATTRIBUTO_UTENTE -> email"]);
            // The report key combines the tax code entered with a suffix after '#'.
            Assert.Equal("WZD_DONTEXEC_EMPTY_CRED", reports["SALVA_CREDENZIALI -> BNCLRA85B41F205X#sogei"].Value);
        }

        /// <summary>
        /// Computed once for the class. The two dictionaries below are instance fields, and xUnit
        /// creates a new instance for each test, so every test starts with an empty wizard state.
        /// </summary>
        static readonly List<MilleMessageType> WizardPages = Enum.GetValues(typeof(MilleMessageType)).Cast<MilleMessageType>().Where(t => t.ToString().StartsWith("WIZARD_NEW_USER___")).ToList();
        Dictionary<string, string> wizardActions = new Dictionary<string, string>();
        Dictionary<string, KeyValuePair<string, string>> wizardReports = new Dictionary<string, KeyValuePair<string, string>>();

        /// <summary>Opens wizard page i (0-based) on this test's actions and fills the fields (name, value pairs).</summary>
        MM WizardPage(int i, params string[] fields)
        {
            // The fields are passed by ref, so every page opened by one test reads and updates the
            // same state.
            var f = Open(new MM(WizardPages[i], host, i + 1, WizardPages.Count, ref wizardActions, ref wizardReports));
            for (int j = 0; j < fields.Length; j += 2)
            {
                var c = f.Controls.Find(fields[j], true).Single();
                if (c is ComboBox cb) cb.SelectedItem = fields[j + 1]; else c.Text = fields[j + 1];
            }
            return f;
        }

        [Fact]
        public void HolderWizard_StopsAtTheActivationCode()
        {
            // the customer registry can't be reached (nothing listens): the code field is editable, the code typed is refused
            {
                // FreePort returns a port that nothing listens on, so the lookup in the customer
                // registry fails.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Elvetia-Dedalus\mw_gate", "ASSO_url_anagrafica", "http://127.0.0.1:" + BackEnd.Stubs.UpdateServer.FreePort() + "/anagrafica.json");
                Assert.Null(Next(WizardPage(0, "SET_ATTRIBUTO_UTENTE -> tipo_utente", "Titolare")));
                Assert.Null(Next(WizardPage(1, "SET_ATTRIBUTO_UTENTE -> ut_cf", "VRDGNN70B02F205X")));
                Assert.Null(Next(WizardPage(2, "SET_ATTRIBUTO_UTENTE -> nomeuser", "luigi", "SET_ATTRIBUTO_UTENTE -> cognomeuser", "verdi")));
                // The page at index 3 holds the activation code field. The wizard stops here with
                // the message below and keeps the page open.
                var f = WizardPage(3, "SET_ATTRIBUTO_UTENTE -> mw_attivazione", "MW24-7310-X5K2");
                Assert.Equal("Codice attivazione Millewin non valido." + Environment.NewLine + Environment.NewLine + "Il codice di attivazione inserito non è valido." + Environment.NewLine, Next(f));
                Assert.False(f.IsDisposed);
            }
        }

        [Fact]
        public void WizardBack_ShowsThePageLeftWithItsValues()
        {
            Assert.Null(Next(WizardPage(0, "SET_ATTRIBUTO_UTENTE -> tipo_utente", "Sostituto")));
            Assert.Null(Next(WizardPage(1, "SET_ATTRIBUTO_UTENTE -> ut_cf", "BNCLRA85B41F205X")));
            var f = WizardPage(2, "SET_ATTRIBUTO_UTENTE -> nomeuser", "laura");
            // Pressing Previous on page 2 records the name typed so far before the page closes.
            Find<Button>(f, "btnPrevious").PerformClick();
            Assert.Equal(DialogResult.No, f.DialogResult); // the host then opens the previous page
            // Reopened with no fields filled: the tax code shown comes from the recorded actions.
            f = WizardPage(1);
            Assert.Equal("BNCLRA85B41F205X", Find<TextBox>(f, "SET_ATTRIBUTO_UTENTE -> ut_cf").Text);
            Assert.Null(Next(f));
            // Going forward again, page 2 shows the name recorded before Previous was clicked.
            Assert.Equal("laura", Find<TextBox>(WizardPage(2), "SET_ATTRIBUTO_UTENTE -> nomeuser").Text);
        }

        [Theory]
        [InlineData("Titolare", "MMG", "0")]
        [InlineData("Sostituto", "MMG", null)]
        [InlineData("Collaboratore", null, null)]
        public void WizardBack_KeepsContractAndRightsOnlyWhereTheTypeHasThem(string type, string contract, string rights)
        {
            // page 1 built again: a list its callback disabled kept the action recorded for it
            Assert.Null(Next(WizardPage(0, "SET_ATTRIBUTO_UTENTE -> tipo_utente", type)));
            // Page 1 is opened and left with Previous, so page 0 is built a second time over the
            // same recorded actions.
            var f = WizardPage(1);
            Find<Button>(f, "btnPrevious").PerformClick();
            Assert.Null(Next(WizardPage(0)));
            // Returns null when the action was never recorded.
            string Action(string key) => wizardActions.TryGetValue("SET_OPZIONE_DI_UTENTE -> " + key, out var v) ? v : null;
            // Titolare keeps both the contract and the rights action, Sostituto only the contract,
            // and Collaboratore neither.
            Assert.Equal((contract, rights), (Action("contratto"), Action("opzioni\\segretaria_estesa")));
        }

        [Fact]
        public void ReporterInfoLink_ReachesTheHost()
        {
            // The body text contains two links.
            var f = Open(new MM(MilleMessageType.MILLE_REPORTER_BTN_INFO, host, "Vedi i Report archiviati e le Opzioni."));
            // The label is picked by having exactly two links.
            var label = Find<Panel>(f, "pnlBody").Controls.OfType<LinkLabel>().Single(l => l.Links.Count == 2);
            var link = label.Links.Cast<LinkLabel.Link>().Single(l => (string)l.LinkData == "OPEN_MW_FORM=opzioni");
            // OnLinkClicked is protected, and LinkLabel has no public way to click one link, so it
            // is called through reflection with that link in the event args.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(link) });
            // Polls up to 100 times, 20 ms each (2 s at most), because the request is sent on a
            // pool task.
            for (int n = 0; n < 100 && host.Richieste.Count == 0; n++) System.Threading.Thread.Sleep(20); // sent on a pool task
            // The link data OPEN_MW_FORM=opzioni reaches the host as an action request whose
            // sub-id is opzioni.
            Assert.Equal("messaggio_o_azione=azione|id_per_mittente=apri_finestra|sub_id_per_mittente=opzioni", host.Richieste.Single());
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void ShowUntilDisposed_ReturnsAtTheFirstClick()
        {
            var f = new MM(MilleMessageType.AOSTA_NUOVI_SERVIZI_ANAGRAFICI, host);
            using (var t = new Timer { Interval = 100 })
            {
                // Stop comes first, so the tick clicks OK only once.
                t.Tick += (s, e) => { t.Stop(); Find<Button>(f, "btnOk").PerformClick(); };
                t.Start();
                // Blocks until the timer clicks OK, about 100 ms later, then returns with the
                // given button text.
                f.ShowUntilDisposed("Ho letto");
            }
            var ok = Find<Button>(f, "btnOk");
            // After it returns, the OK button carries the given text and is disabled, and the form
            // itself is not disposed.
            Assert.Equal(("Ho letto", false, false), (ok.Text, ok.Enabled, f.IsDisposed));
        }
    }
}
