using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        /// form-message TIPO [PARAMETRO] [--hide]: un messaggio (es. MILLE_IMPORTER_NEW_ICON TO_VIEW,
        /// AOSTA_NUOVI_SERVIZI_ANAGRAFICI, PROMO_WIZARD_NEW_USER C); con --hide spunta "Non mostrare più".
        /// </summary>
        [Job("form-message")]
        static int Message(string[] args)
        {
            var p = args.Skip(1).Where(a => a != "--hide").ToArray();
            var f = Open(new MM(Tipo(args[0]), Host(), p));
            if (f == null) { Console.WriteLine("non mostrato: l'utente ha scelto di non mostrarlo più"); return 0; }
            Print(f);
            if (args.Contains("--hide")) Find<CheckBox>(f, "chkHideThisMessage").Checked = true;
            Console.WriteLine("non mostrare più = " + f.IsRequestedToHideThisMessage());
            f.Close();
            return 0;
        }

        /// <summary>
        /// form-pages demo|cert [PARAMETRO]: le tre pagine di MULTI_INFO_DEMO o di
        /// MULTI_INFO_CERTIFICATE_SELECTION (parametro es. SARDEGNA_FIRMA), con "Avanti" su ciascuna.
        /// </summary>
        [Job("form-pages")]
        static int Pages(string[] args)
        {
            string prefisso = args[0] == "demo" ? "MULTI_INFO_DEMO___" : args[0] == "cert" ? "MULTI_INFO_CERTIFICATE_SELECTION___" : throw new ArgumentException("demo o cert: " + args[0]);
            return Walk(prefisso, null, args.Skip(1).ToArray());
        }

        /// <summary>
        /// form-wizard VALORI.json: la procedura guidata nuovo utente, pagina per pagina, con i valori
        /// del file (pagina -> nome del campo -> valore); stampa azioni e riepilogo dell'ultima pagina.
        /// </summary>
        [Job("form-wizard")]
        static int Wizard(string[] args)
        {
            var valori = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(args[0]));
            return Walk("WIZARD_NEW_USER___", valori, new string[0]);
        }

        static int Walk(string prefisso, Dictionary<string, Dictionary<string, string>> valori, string[] p)
        {
            var pagine = Enum.GetValues(typeof(MilleMessageType)).Cast<MilleMessageType>().Where(t => t.ToString().StartsWith(prefisso)).ToList();
            var azioni = new Dictionary<string, string>();
            var riepilogo = new Dictionary<string, KeyValuePair<string, string>>();
            for (int i = 0; i < pagine.Count; i++)
            {
                var f = Open(new MM(pagine[i], Host(), i + 1, pagine.Count, ref azioni, ref riepilogo, p));
                if (valori != null && valori.TryGetValue(pagine[i].ToString().Substring(prefisso.Length), out var campi))
                    foreach (var c in campi) Set(f.Controls.Find(c.Key, true).Single(), c.Value);
                Print(f);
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

        static void Set(Control c, string valore)
        {
            if (c is ComboBox cb) cb.SelectedItem = valore;
            else if (c is CheckBox chk) chk.Checked = bool.Parse(valore);
            else c.Text = valore;
        }

        static void Print(MM f)
        {
            Console.WriteLine("== " + f.Text);
            foreach (Control c in Find<Panel>(f, "pnlBody").Controls)
                if (c.Visible && !string.IsNullOrWhiteSpace(c.Text))
                    Console.WriteLine((c is TextBox || c is ComboBox || c is CheckBox ? "  [" + c.Name + "] " : "  ") + c.Text.Replace("\n", "\n  "));
            var tasti = new[] { "btnOk", "btnPrevious", "btnNext" }.Select(n => Find<Button>(f, n)).Where(b => b.Visible && b.Parent.Visible).Select(b => b.Text);
            Console.WriteLine("  tasti: " + string.Join(", ", tasti));
        }

        /// <summary>
        /// Preme "Avanti": null se la pagina si chiude, altrimenti il testo dell'avviso (il message
        /// box modale che la maschera apre viene letto e chiuso da un timer).
        /// </summary>
        static string Next(MM f)
        {
            string avviso = null;
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(o => !(o is MM)).ToList())
                {
                    avviso = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
                    box.Close();
                }
            };
            t.Start();
            Find<Button>(f, "btnNext").PerformClick();
            t.Dispose();
            Application.DoEvents();
            return f.IsDisposed ? null : avviso ?? "(nessun avviso)";
        }
    }
}
