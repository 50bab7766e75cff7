using System;
using System.Collections.Generic;
using System.IO;

namespace Utility.IniFiles.Light
{
    /// <summary>
    /// Reads an INI file: Sections[sezione][chiave] gives the value. Sections and keys are
    /// case-insensitive, as in Windows; a missing section or key throws
    /// KeyNotFoundException. Lines starting with ';' or '#' are comments, keys before
    /// any section are ignored and a repeated key keeps the last value.
    /// </summary>
    public class IniFileLight
    {
        public Dictionary<string, Dictionary<string, string>> Sections { get; private set; }

        public IniFileLight(string fileName)
        {
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, string> current = null;
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!Sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        Sections.Add(name, current);
                    }
                    continue;
                }

                int eq = line.IndexOf('=');
                if (current == null || eq <= 0)
                    continue;

                string value = line.Substring(eq + 1).Trim();
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                    value = value.Substring(1, value.Length - 2);
                current[line.Substring(0, eq).Trim()] = value;
            }
        }
    }
}
