using System.Text;

namespace Utility
{
    /// <summary>
    /// Codice di attivazione di Millewin: lettere e cifre (spazi e trattini sono ignorati), di
    /// almeno 8 caratteri, l'ultimo dei quali è il carattere di controllo Luhn modulo 36 dei
    /// precedenti (alfabeto 0-9A-Z).
    /// </summary>
    public static class MilleAbilitazione
    {
        private const string ALPHABET = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const int MIN_LENGTH = 8;

        /// <summary>
        /// Il codice normalizzato (maiuscolo, senza separatori) se è valido, altrimenti stringa vuota.
        /// </summary>
        public static string GetCodiceAbilitazione(string codice)
        {
            if (string.IsNullOrWhiteSpace(codice))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            foreach (char c in codice.ToUpperInvariant())
            {
                if (c == ' ' || c == '-')
                    continue;
                if (ALPHABET.IndexOf(c) < 0)
                    return string.Empty;
                sb.Append(c);
            }

            string normalized = sb.ToString();
            if (normalized.Length < MIN_LENGTH)
                return string.Empty;

            char expected = CheckCharacter(normalized.Substring(0, normalized.Length - 1));
            return normalized[normalized.Length - 1] == expected ? normalized : string.Empty;
        }

        /// <summary>
        /// Luhn mod N: da destra, un carattere sì e uno no vale il doppio (ridotto in base N).
        /// </summary>
        private static char CheckCharacter(string payload)
        {
            int n = ALPHABET.Length;
            int factor = 2;
            int sum = 0;
            for (int i = payload.Length - 1; i >= 0; i--)
            {
                int addend = factor * ALPHABET.IndexOf(payload[i]);
                factor = factor == 2 ? 1 : 2;
                sum += addend / n + addend % n;
            }
            int remainder = sum % n;
            return ALPHABET[(n - remainder) % n];
        }
    }
}
