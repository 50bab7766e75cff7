using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Extensions for form labels (they also work for LinkLabel).
    /// </summary>
    public static class LabelExtensions
    {
        /// <summary>
        /// Justifies the text to the label's width: wraps between words and widens the
        /// spaces of full lines until the line reaches the width within tolerance pixels;
        /// the last line of each paragraph stays left-aligned. Sets the text of the
        /// label and returns it.
        /// </summary>
        public static string Justify(this Label label, int tolerance)
        {
            int width = label.ClientSize.Width - label.Padding.Horizontal;
            if (width <= 0 || string.IsNullOrEmpty(label.Text))
                return label.Text;

            Font font = label.Font;
            List<string> output = new List<string>();
            foreach (string paragraph in label.Text.Replace("\r\n", "\n").Split('\n'))
            {
                List<string> line = new List<string>();
                foreach (string word in paragraph.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    line.Add(word);
                    if (line.Count > 1 && Measure(string.Join(" ", line), font) > width)
                    {
                        line.RemoveAt(line.Count - 1);
                        output.Add(Spread(line, font, width, tolerance));
                        line.Clear();
                        line.Add(word);
                    }
                }
                output.Add(string.Join(" ", line));
            }

            label.Text = string.Join("\r\n", output);
            return label.Text;
        }

        private static string Spread(List<string> words, Font font, int width, int tolerance)
        {
            if (words.Count < 2)
                return string.Join(" ", words);

            string[] gaps = new string[words.Count - 1];
            for (int i = 0; i < gaps.Length; i++)
                gaps[i] = " ";

            // adds one space at a time, in turn between the words, until the line is full
            int gap = 0;
            while (true)
            {
                gaps[gap] += " ";
                if (Measure(Compose(words, gaps), font) > width)
                {
                    gaps[gap] = gaps[gap].Substring(1);
                    break;
                }
                if (Measure(Compose(words, gaps), font) >= width - tolerance)
                    break;
                gap = (gap + 1) % gaps.Length;
            }
            return Compose(words, gaps);
        }

        private static string Compose(List<string> words, string[] gaps)
        {
            StringBuilder sb = new StringBuilder(words[0]);
            for (int i = 1; i < words.Count; i++)
                sb.Append(gaps[i - 1]).Append(words[i]);
            return sb.ToString();
        }

        private static int Measure(string text, Font font)
        {
            return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
        }
    }
}
