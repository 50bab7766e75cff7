using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MilleMessage
{
    /// <summary>
    /// Estensioni delle label della maschera messaggi.
    /// </summary>
    internal static class LabelExtensions
    {
        /// <summary>
        /// Giustifica il testo della label: lo spezza in righe che stanno nella larghezza utile
        /// (MaximumSize, o Width, meno il Padding orizzontale e meno <paramref name="margin"/>
        /// pixel di sicurezza) e allarga gli spazi tra le parole di ogni riga, tranne l'ultima di
        /// ogni paragrafo, finché la riga riempie la larghezza. Le righe sono separate da a-capo,
        /// per cui chi cerca un testo nella label deve ammettere spazi e a-capo tra le parole.
        /// Il testo giustificato viene assegnato alla label e restituito.
        /// </summary>
        /// <param name="label">Label già aggiunta al pannello (la larghezza è quella definitiva)</param>
        /// <param name="margin">Pixel lasciati liberi a destra, perché il testo disegnato non vada a capo da solo</param>
        /// <returns>Il testo giustificato (uguale a label.Text)</returns>
        internal static string Justify(this Label label, int margin)
        {
            string text = label.Text;
            if (string.IsNullOrWhiteSpace(text)) return text;

            int maxWidth = (label.MaximumSize.Width > 0 ? label.MaximumSize.Width : label.Width) - label.Padding.Horizontal - margin;
            if (maxWidth <= 0) return text;

            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Le label del modulo usano UseCompatibleTextRendering (GDI+), le altre GDI.
                Func<string, float> measure = s => label.UseCompatibleTextRendering
                    ? g.MeasureString(s, label.Font, PointF.Empty, StringFormat.GenericTypographic).Width
                    : TextRenderer.MeasureText(g, s, label.Font, Size.Empty, TextFormatFlags.NoPadding).Width;

                List<string> lines = new List<string>();
                foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
                {
                    // Il rientro iniziale (es. "  - voce") resta attaccato alla prima parola.
                    string indent = paragraph.Substring(0, paragraph.Length - paragraph.TrimStart(' ').Length);
                    List<string> words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (words.Count == 0)
                    {
                        lines.Add(paragraph);
                        continue;
                    }
                    words[0] = indent + words[0];

                    List<string> current = new List<string>();
                    foreach (string word in words)
                    {
                        if (current.Count > 0 && measure(string.Join(" ", current) + " " + word) > maxWidth)
                        {
                            lines.Add(JustifyLine(current, maxWidth, measure));
                            current = new List<string>();
                        }
                        current.Add(word);
                    }
                    // L'ultima riga del paragrafo resta allineata a sinistra.
                    lines.Add(string.Join(" ", current));
                }

                string justified = string.Join(Environment.NewLine, lines);
                label.Text = justified;
                return justified;
            }
        }

        /// <summary>
        /// Distribuisce spazi in più tra le parole, da sinistra a destra, senza superare maxWidth.
        /// </summary>
        private static string JustifyLine(List<string> words, int maxWidth, Func<string, float> measure)
        {
            if (words.Count < 2) return words.FirstOrDefault() ?? string.Empty;

            int gaps = words.Count - 1;
            float spaceWidth = Math.Max(1f, measure("a a") - measure("aa"));
            int extra = (int)Math.Floor((maxWidth - measure(string.Join(" ", words))) / spaceWidth);

            string line = string.Join(" ", words);
            // La misura con gli spazi aggiunti può superare la stima: si toglie uno spazio alla volta.
            for (; extra > 0; extra--)
            {
                StringBuilder sb = new StringBuilder(words[0]);
                for (int i = 1; i < words.Count; i++)
                {
                    int spaces = 1 + extra / gaps + ((i - 1) < extra % gaps ? 1 : 0);
                    sb.Append(' ', spaces).Append(words[i]);
                }
                if (measure(sb.ToString()) <= maxWidth)
                {
                    line = sb.ToString();
                    break;
                }
            }
            return line;
        }
    }
}
