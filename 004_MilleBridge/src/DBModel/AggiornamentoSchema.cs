/*
 * Holds one schema update entry: a script, the release range it applies to, whether failure is
 * allowed, and notes. DaRilascio and ARilascio parse the release strings, returning Version 0.0
 * when empty.
 */
using System;

namespace MilleBridge.DBModel
{
    public class AggiornamentoSchema
    {
        public string da_rilascio { get; set; }
        public string a_rilascio { get; set; }
        public bool fallimento_ammesso { get; set; }
        public string script { get; set; }
        public string note { get; set; }

        public Version DaRilascio
        {
            get
            {
                if (string.IsNullOrEmpty(da_rilascio))
                {
                    return new Version();
                }

                // Version needs at least major.minor, so a value such as "1" or non-numeric text
                // throws here.
                return new Version(da_rilascio);
            }
        }

        public Version ARilascio
        {
            get
            {
                if (string.IsNullOrEmpty(a_rilascio))
                {
                    return new Version();
                }

                return new Version(a_rilascio);
            }
        }
    }
}
