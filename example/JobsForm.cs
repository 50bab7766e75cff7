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
    /// La maschera MilleMessage (005) aperta come la apre l'ospite, con lo stand-in dell'ospite
    /// (stubs/Host) sul database; va eseguita sotto xvfb-run. Ogni job apre la maschera non modale,
    /// ne stampa il contenuto, preme i tasti come farebbe l'utente e la chiude.
    /// </summary>
    static class JobsForm
    {
        /// <summary>L'utente collegato allo stand-in (example/input/form-archivio.sql).</summary>
        const string UTENTE = "FORMT01";

        /// <summary>
        /// form-message TIPO [PARAMETRO] [--hide] [--premi TASTO]: un messaggio (es. MILLE_IMPORTER_NEW_ICON TO_VIEW,
        /// AOSTA_NUOVI_SERVIZI_ANAGRAFICI, PROMO_WIZARD_NEW_USER C); con --hide spunta "Non mostrare più".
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
        /// form-link TIPO COLLEGAMENTO [PARAMETRO...]: clicca un collegamento del messaggio (es. MILLE_REPORTER_BTN_INFO,
        /// il cui testo è il parametro); un'azione OPEN_MW_FORM arriva all'ospite (AddMessaggioAzioneVisualModal), che la registra.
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
            // il clic dell'utente: LinkLabel.OnLinkClicked alza LinkClicked, che esegue l'azione del collegamento
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scelto.l, new object[] { new LinkLabelLinkClickedEventArgs(scelto.k) });
            // la maschera passa la richiesta all'ospite su un task del pool
            for (int n = 0; n < 100 && host.Richieste.Count == 0; n++) System.Threading.Thread.Sleep(20);
            foreach (var r in host.Richieste) Console.WriteLine("all'ospite: " + r);
            Console.WriteLine("maschera " + (f.IsDisposed ? "chiusa" : "aperta, " + f.WindowState));
            if (!f.IsDisposed) f.Close();
            return 0;
        }

        /// <summary>
        /// form-until-disposed TIPO TASTO [PARAMETRO...]: mostra il messaggio con ShowUntilDisposed(TASTO), che attende il
        /// primo clic sul tasto (qui premuto da un timer) e poi lo disabilita; la maschera resta aperta.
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
        /// form-pages demo|cert [PARAMETRO] [--indietro N]: le tre pagine di MULTI_INFO_DEMO o di
        /// MULTI_INFO_CERTIFICATE_SELECTION (parametro es. SARDEGNA_FIRMA), con "Avanti" su ciascuna;
        /// con --indietro N preme "Indietro" sulla pagina N e riapre la precedente.
        /// </summary>
        [Job("form-pages")]
        static int Pages(string[] args)
        {
            int indietro = Indietro(ref args);
            string prefisso = args[0] == "demo" ? "MULTI_INFO_DEMO___" : args[0] == "cert" ? "MULTI_INFO_CERTIFICATE_SELECTION___" : throw new ArgumentException("demo o cert: " + args[0]);
            return Walk(prefisso, null, args.Skip(1).ToArray(), indietro);
        }

        /// <summary>
        /// form-wizard VALORI.json [--indietro N]: la procedura guidata nuovo utente, pagina per pagina, con i valori
        /// del file (pagina -> nome del campo -> valore); stampa azioni e riepilogo dell'ultima pagina.
        /// La verifica della città legge il database da freenetsrv.ini accanto a BackEnd.dll, come nel programma ospite.
        /// </summary>
        [Job("form-wizard")]
        static int Wizard(string[] args)
        {
            JobsRemoteUpdate.Dsn();
            int indietro = Indietro(ref args);
            var valori = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(args[0]));
            return Walk("WIZARD_NEW_USER___", valori, new string[0], indietro);
        }

        /// <summary>Toglie "--indietro N" dagli argomenti e rende N (0 se non c'è).</summary>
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
        /// Le pagine in ordine, come le apre l'ospite; sulla pagina "indietro" preme "Indietro" e, come
        /// l'ospite alla risposta No, riapre la pagina precedente: i valori vengono dalle azioni già
        /// raccolte (il file riempie una pagina solo la prima volta).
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

        /// <summary>Mostra la maschera non modale; null se si è chiusa da sola al caricamento.</summary>
        static MM Open(MM f)
        {
            f.Show();
            Application.DoEvents();
            return f.IsDisposed ? null : f;
        }

        /// <summary>
        /// Il valore del file nel campo: voce della tendina, spunta (true/false), data (yyyy-MM-dd o dd-MM-yyyy:
        /// il selettore viene spuntato), il pulsante d'opzione il cui testo o valore (Tag) è quello dato, altrimenti il testo.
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

        /// <summary>I pulsanti d'opzione di un gruppo (pannello), vuoto per gli altri campi.</summary>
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
        /// Preme "Avanti": null se la pagina si chiude, altrimenti il testo dell'avviso. Ogni message
        /// box modale che la maschera apre viene letto e chiuso da un timer (chiuso senza scelta: la
        /// domanda "Proseguire comunque?" va avanti); i testi letti sono stampati, l'ultimo è l'avviso
        /// se la pagina resta aperta.
        /// </summary>
        static string Next(MM f)
        {
            var letti = new List<string>();
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(o => !(o is MM)).ToList())
                {
                    // solo i message box di Mono (MessageBoxForm); la finestra "proprietaria" di TopMostMessageBox si chiude da sé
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
