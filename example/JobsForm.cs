using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elvetia.Millewin.Host;
using MilleMessage;
using Newtonsoft.Json;
using MM = MilleMessage.MilleMessage;

namespace BackEnd.Example
{
    /// <summary>
    /// The MilleMessage form (005) opened as the host opens it, with the host stand-in
    /// (stubs/Host) on the database; run it under xvfb-run. Each job opens the form modeless,
    /// prints its content, presses the buttons as the user would and closes it.
    /// </summary>
    static class JobsForm
    {
        /// <summary>The stand-in's logged-in user (example/input/form-archivio.sql).</summary>
        const string UTENTE = "FORMT01";

        /// <summary>
        /// form-message TIPO [PARAMETRO] [--hide] [--premi TASTO]: a message (e.g. MILLE_IMPORTER_NEW_ICON TO_VIEW,
        /// AOSTA_NUOVI_SERVIZI_ANAGRAFICI, PROMO_WIZARD_NEW_USER C); with --hide ticks "Non mostrare più".
        /// With --premi the user presses the custom button of that text (e.g. Aggiorna on a DRARIDOR_FORCED_UPD_*
        /// notice) and the post action it sets is printed.
        /// </summary>
        [Job("form-message")]
        static int Message(string[] args)
        {
            string tasto = Opzione(ref args, "--premi");
            var p = args.Skip(1).Where(a => a != "--hide").ToArray();
            var f = Open(new MM(Tipo(args[0]), Host(), p));
            if (f == null) { Console.WriteLine("non mostrato: l'utente ha scelto di non mostrarlo più"); return 0; }
            Print(f);
            if (tasto != null)
            {
                var b = Find<Panel>(f, "pnlCustomButtons").Controls.OfType<Button>().FirstOrDefault(x => x.Text == tasto);
                if (b == null) { Console.WriteLine("nessun tasto '" + tasto + "'"); f.Close(); return 1; }
                b.PerformClick();
                Console.WriteLine("premuto '" + tasto + "': azione successiva = " + f.GetEventualPostAction());
                return 0;
            }
            if (args.Contains("--hide")) Find<CheckBox>(f, "chkHideThisMessage").Checked = true;
            Console.WriteLine("non mostrare più = " + f.IsRequestedToHideThisMessage());
            f.Close();
            return 0;
        }

        /// <summary>
        /// form-link TIPO COLLEGAMENTO [PARAMETRO...]: clicks a link of the message (e.g. MILLE_REPORTER_BTN_INFO,
        /// whose text is the parameter); an OPEN_MW_FORM action reaches the host (AddMessaggioAzioneVisualModal), which records it.
        /// </summary>
        [Job("form-link")]
        static int Link(string[] args)
        {
            var host = Host();
            var f = Open(new MM(Tipo(args[0]), host, args.Skip(2).ToArray()));
            if (f == null) { Console.WriteLine("non mostrato: l'utente ha scelto di non mostrarlo più"); return 0; }
            Print(f);
            string Testo(LinkLabel l, LinkLabel.Link k) => Regex.Replace(l.Text.Substring(k.Start, k.Length), @"\s+", " ");
            var collegamenti = Find<Panel>(f, "pnlBody").Controls.OfType<LinkLabel>()
                .SelectMany(l => l.Links.Cast<LinkLabel.Link>().Where(k => k.LinkData != null).Select(k => (l, k))).ToList();
            foreach (var (l, k) in collegamenti) Console.WriteLine("  collegamento '" + Testo(l, k) + "' -> " + k.LinkData);
            var scelto = collegamenti.FirstOrDefault(c => Testo(c.l, c.k) == args[1]);
            if (scelto.l == null)
            {
                Console.WriteLine("nessun collegamento '" + args[1] + "' nel testo");
                f.Close();
                return 1;
            }
            // the user's click: LinkLabel.OnLinkClicked raises LinkClicked, which runs the link's action
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scelto.l, new object[] { new LinkLabelLinkClickedEventArgs(scelto.k) });
            // the form passes the request to the host on a pool task
            for (int n = 0; n < 100 && host.Richieste.Count == 0; n++) System.Threading.Thread.Sleep(20);
            foreach (var r in host.Richieste) Console.WriteLine("all'ospite: " + r);
            Console.WriteLine("maschera " + (f.IsDisposed ? "chiusa" : "aperta, " + f.WindowState));
            if (!f.IsDisposed) f.Close();
            return 0;
        }

        /// <summary>
        /// form-until-disposed TIPO TASTO [PARAMETRO...]: shows the message via ShowUntilDisposed(TASTO), which awaits the
        /// first click on the button (pressed here by a timer), then disables it; the form stays open.
        /// </summary>
        [Job("form-until-disposed")]
        static int UntilDisposed(string[] args)
        {
            var f = new MM(Tipo(args[0]), Host(), args.Skip(2).ToArray());
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                t.Stop();
                if (f.IsDisposed) return;
                Print(f);
                Find<Button>(f, "btnOk").PerformClick();
            };
            t.Start();
            f.ShowUntilDisposed(args[1]);
            t.Dispose();
            if (f.IsDisposed) { Console.WriteLine("non mostrato: l'utente ha scelto di non mostrarlo più"); return 0; }
            var ok = Find<Button>(f, "btnOk");
            Console.WriteLine("ShowUntilDisposed è tornato al primo clic su '" + ok.Text + "': tasto abilitato = " + ok.Enabled + ", maschera aperta = " + f.Visible);
            f.Close();
            return 0;
        }

        /// <summary>
        /// form-pages demo|cert [PARAMETRO] [--indietro N]: the three pages of MULTI_INFO_DEMO or
        /// MULTI_INFO_CERTIFICATE_SELECTION (parameter e.g. SARDEGNA_FIRMA), with "Avanti" on each;
        /// --indietro N presses "Indietro" on page N and reopens the one before.
        /// </summary>
        [Job("form-pages")]
        static int Pages(string[] args)
        {
            int indietro = Indietro(ref args);
            string prefisso = args[0] == "demo" ? "MULTI_INFO_DEMO___" : args[0] == "cert" ? "MULTI_INFO_CERTIFICATE_SELECTION___" : throw new ArgumentException("demo o cert: " + args[0]);
            return Walk(prefisso, null, args.Skip(1).ToArray(), indietro);
        }

        /// <summary>
        /// form-wizard VALORI.json [--indietro N]: the new-user wizard, page by page, with the values
        /// from the file (page -> field name -> value); prints actions and the last page's summary.
        /// The city check reads the database from freenetsrv.ini next to BackEnd.dll, as in the host program.
        /// </summary>
        [Job("form-wizard")]
        static int Wizard(string[] args)
        {
            JobsRemoteUpdate.Dsn();
            int indietro = Indietro(ref args);
            var valori = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(args[0]));
            return Walk("WIZARD_NEW_USER___", valori, new string[0], indietro);
        }

        /// <summary>Removes "--indietro N" from args and returns N (0 if absent).</summary>
        static int Indietro(ref string[] args) => int.Parse(Opzione(ref args, "--indietro") ?? "0");

        /// <summary>Removes "NOME VALUE" from the arguments and returns VALUE (null when absent).</summary>
        static string Opzione(ref string[] args, string nome)
        {
            int k = Array.IndexOf(args, nome);
            if (k < 0) return null;
            string valore = args[k + 1];
            args = args.Take(k).Concat(args.Skip(k + 2)).ToArray();
            return valore;
        }

        /// <summary>
        /// The pages in order, as the host opens them; on page "indietro" presses "Indietro" and, like
        /// the host on a No answer, reopens the previous page: values come from the actions already
        /// collected (the file fills a page only the first time).
        /// </summary>
        static int Walk(string prefisso, Dictionary<string, Dictionary<string, string>> valori, string[] p, int indietro = 0)
        {
            var pagine = Enum.GetValues(typeof(MilleMessageType)).Cast<MilleMessageType>().Where(t => t.ToString().StartsWith(prefisso)).ToList();
            var azioni = new Dictionary<string, string>();
            var riepilogo = new Dictionary<string, KeyValuePair<string, string>>();
            var riempite = new HashSet<int>();
            for (int i = 0; i < pagine.Count; i++)
            {
                var f = Open(new MM(pagine[i], Host(), i + 1, pagine.Count, ref azioni, ref riepilogo, p));
                if (riempite.Add(i) && valori != null && valori.TryGetValue(pagine[i].ToString().Substring(prefisso.Length), out var campi))
                    foreach (var c in campi) Set(f.Controls.Find(c.Key, true).Single(), c.Value);
                Print(f);
                if (i + 1 == indietro)
                {
                    indietro = 0;
                    var b = Find<Button>(f, "btnPrevious");
                    if (!b.Visible)
                    {
                        Console.WriteLine("la pagina " + (i + 1) + " non ha il tasto Indietro");
                        f.Close();
                        return 1;
                    }
                    b.PerformClick();
                    Console.WriteLine("Indietro: la pagina risponde " + f.DialogResult + ", si riapre la pagina " + i);
                    i -= 2;
                    continue;
                }
                string avviso = Next(f);
                if (avviso != null)
                {
                    Console.WriteLine("AVVISO, la pagina resta aperta: " + avviso);
                    f.Close();
                    return 1;
                }
            }
            foreach (var a in azioni) Console.WriteLine("azione " + a.Key + " = " + a.Value);
            foreach (var r in riepilogo.Values) Console.WriteLine("riepilogo " + r.Key + " = " + r.Value);
            return 0;
        }

        static HostMillewin Host() => new HostMillewin(Program.Connection(), UTENTE);

        static MilleMessageType Tipo(string nome) => (MilleMessageType)Enum.Parse(typeof(MilleMessageType), nome);

        static T Find<T>(Control f, string nome) where T : Control => (T)f.Controls.Find(nome, true).Single();

        /// <summary>Shows the form modeless; null if it closed by itself on load.</summary>
        static MM Open(MM f)
        {
            f.Show();
            Application.DoEvents();
            return f.IsDisposed ? null : f;
        }

        /// <summary>
        /// The file's value in the field: drop-down item, tick (true/false), date (yyyy-MM-dd or dd-MM-yyyy:
        /// the picker gets ticked), the option button whose text or value (Tag) is the given one, otherwise the text.
        /// </summary>
        static void Set(Control c, string valore)
        {
            if (c is ComboBox cb) cb.SelectedItem = valore;
            else if (c is CheckBox chk) chk.Checked = bool.Parse(valore);
            else if (c is DateTimePicker dtp)
            {
                dtp.Checked = true;
                dtp.Value = DateTime.ParseExact(valore, new[] { "yyyy-MM-dd", "dd-MM-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            else if (Opzioni(c).Any())
                (Opzioni(c).FirstOrDefault(rb => string.Equals(rb.Text, valore, StringComparison.OrdinalIgnoreCase) || string.Equals(rb.Tag?.ToString(), valore, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException(c.Name + ": nessuna opzione '" + valore + "' fra " + string.Join(" | ", Opzioni(c).Select(rb => rb.Tag + " = " + rb.Text)))).Checked = true;
            else if (c is TextBoxBase tb && tb.ReadOnly) Console.WriteLine("  [" + c.Name + "] non modificabile: '" + valore + "' non scritto");
            else c.Text = valore;
        }

        /// <summary>The option buttons of a group (panel), empty for the other fields.</summary>
        static IEnumerable<RadioButton> Opzioni(Control c) => c is Panel ? c.Controls.OfType<RadioButton>() : Enumerable.Empty<RadioButton>();

        static void Print(MM f)
        {
            Console.WriteLine("== " + f.Text);
            foreach (Control c in Find<Panel>(f, "pnlBody").Controls)
                if (c.Visible && c is DateTimePicker dtp)
                    Console.WriteLine("  [" + c.Name + "] " + (dtp.Checked ? dtp.Value.ToString("dd-MM-yyyy") : "(nessuna data)"));
                else if (c.Visible && Opzioni(c).Any())
                    foreach (var rb in Opzioni(c)) Console.WriteLine("  [" + c.Name + "] (" + (rb.Checked ? "x" : " ") + ") " + rb.Tag + " = " + rb.Text);
                else if (c.Visible && !string.IsNullOrWhiteSpace(c.Text))
                    Console.WriteLine((c is TextBox || c is ComboBox || c is CheckBox ? "  [" + c.Name + "] " : "  ") + c.Text.Replace("\n", "\n  "));
            var tasti = new[] { "btnOk", "btnPrevious", "btnNext" }.Select(n => Find<Button>(f, n)).Where(b => b.Visible && b.Parent.Visible)
                .Concat(Find<Panel>(f, "pnlCustomButtons") is Panel p && p.Visible ? p.Controls.OfType<Button>().OrderBy(b => b.TabIndex) : Enumerable.Empty<Button>()).Select(b => b.Text);
            Console.WriteLine("  tasti: " + string.Join(", ", tasti));
            if (!string.IsNullOrEmpty(f.GetEventualPostAction())) Console.WriteLine("  azione successiva: " + f.GetEventualPostAction());
        }

        /// <summary>
        /// Presses "Avanti": null if the page closes, otherwise the warning text. Every modal message
        /// box the form opens is read and closed by a timer (closed without a choice: the
        /// question "Proseguire comunque?" goes on); texts read are printed, the last is the warning
        /// if the page stays open.
        /// </summary>
        static string Next(MM f)
        {
            var letti = new List<string>();
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(o => !(o is MM)).ToList())
                {
                    // only Mono's message boxes (MessageBoxForm); the "owner" window of TopMostMessageBox closes by itself
                    var testo = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;
                    if (testo == null) continue;
                    letti.Add(testo);
                    box.Close();
                }
            };
            t.Start();
            Find<Button>(f, "btnNext").PerformClick();
            t.Dispose();
            Application.DoEvents();
            string avviso = f.IsDisposed ? null : letti.LastOrDefault() ?? "(nessun avviso)";
            if (avviso != null && letti.Count > 0) letti.RemoveAt(letti.Count - 1);
            foreach (var m in letti) Console.WriteLine("  messaggio: " + m.Replace("\n", "\n  "));
            return avviso;
        }
    }
}
