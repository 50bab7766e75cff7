using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Utility.IniFiles.Light;

namespace Utility
{
    /// <summary>
    /// General utility functions: text checks, database parameters from the
    /// freenetsrv.ini file, ministerial drug codes, hashes and print buffers.
    /// </summary>
    public static class GenericUtils
    {
        /// <summary>
        /// Name of the section (DSN) of the practice's clinical data database in freenetsrv.ini.
        /// </summary>
        public const string MILLE_DSN = "milleps";

        /// <summary>
        /// Configuration file with one section per DSN (HostName, DataBaseName, UserName,
        /// UserPassword, PortNumber), looked up next to the executing assembly.
        /// </summary>
        public const string CFG_FILE_NAME = "freenetsrv.ini";

        /// <summary>
        /// Base 32 alphabet of the pharmaceutical code (Code 32): the digits and the consonants.
        /// </summary>
        private const string MINSAN_BASE32 = "0123456789BCDFGHJKLMNPQRSTUVWXYZ";

        /// <summary>
        /// True if the text is not empty and is made only of the digits 0-9.
        /// </summary>
        public static bool IsNumeric(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Boolean value of a text flag: "1", "S", "SI", "Y", "YES", "T", "TRUE", "V", "VERO"
        /// (ignoring case and spaces) are true, everything else, null included, is false.
        /// </summary>
        public static bool string2logic(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            switch (value.Trim().ToUpperInvariant())
            {
                case "1":
                case "S":
                case "SI":
                case "Y":
                case "YES":
                case "T":
                case "TRUE":
                case "V":
                case "VERO":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The DSN of the practice's clinical data database.
        /// </summary>
        public static string MilleDbCnnString()
        {
            return MILLE_DSN;
        }

        /// <summary>
        /// Connection parameters from the dns_name section of freenetsrv.ini next to the assembly.
        /// Returns null when the file does not exist. A missing dns_name section or key falls into
        /// the catch, which fills in fixed defaults for every field.
        /// </summary>
        public static DBConnectionParams GetParamsFromMillePs_dsn(string dns_name)
        {
            string cfg_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CFG_FILE_NAME);
            DBConnectionParams ret = null;
            if (File.Exists(cfg_file))
            {
                ret = new DBConnectionParams();
                IniFileLight ini_file = new IniFileLight(cfg_file);
                try
                {
                    ret.HostName = ini_file.Sections[dns_name]["HostName"].ToLower() == "localhost" ? "127.0.0.1" : ini_file.Sections[dns_name]["HostName"];
                    ret.DataBaseName = ini_file.Sections[dns_name]["DataBaseName"];
                    ret.UserName = ini_file.Sections[dns_name]["UserName"];
                    ret.UserPassword = ini_file.Sections[dns_name]["UserPassword"];
                    int port = 5432;
                    // TryParse sets port to 0 when PortNumber is not a number, so the 5432 set
                    // above survives only when the key itself is missing and the lookup throws.
                    int.TryParse(ini_file.Sections[dns_name]["PortNumber"], out port);
                    ret.PortNumber = port;
                }
                catch
                {
                    ret.HostName = "127.0.0.1";
                    ret.DataBaseName = "milleps";
                    ret.UserName = "dba";
                    ret.UserPassword = "DB_PASSWORD_PLACEHOLDER";
                    ret.PortNumber = 5432;
                }
            }
            return ret;
        }

        /// <summary>
        /// Ministerial code (AIC, 9 digits) in the base 32 form of Code 32: 6 characters,
        /// e.g. "000279900" gives "008KBW".
        /// </summary>
        public static string MinsanToBase32(string minsan)
        {
            long value = long.Parse(minsan.Trim());
            char[] result = new char[6];
            for (int i = result.Length - 1; i >= 0; i--)
            {
                result[i] = MINSAN_BASE32[(int)(value % 32)];
                value /= 32;
            }
            if (value != 0)
                throw new ArgumentOutOfRangeException("minsan", "Codice ministeriale oltre 9 cifre: " + minsan);
            return new string(result);
        }

        /// <summary>
        /// Inverse of MinsanToBase32: the 9-digit ministerial code with leading zeros.
        /// </summary>
        public static string Base32ToMinsan(string base32)
        {
            long value = 0;
            foreach (char c in base32.Trim().ToUpperInvariant())
            {
                int digit = MINSAN_BASE32.IndexOf(c);
                if (digit < 0)
                    throw new FormatException("Carattere non valido nel codice in base 32: " + base32);
                value = value * 32 + digit;
            }
            return value.ToString("D9");
        }

        /// <summary>
        /// True for a house number: a number, optionally followed by a slash or a dash and
        /// by a suffix of letters or digits ("12", "12A", "12/B", "12 bis", "3-5"), or "SNC"
        /// (no house number).
        /// </summary>
        public static bool IsCivicNumber(string civic)
        {
            if (string.IsNullOrWhiteSpace(civic))
                return false;

            string c = civic.Trim();
            if (c.Equals("SNC", StringComparison.OrdinalIgnoreCase))
                return true;

            return Regex.IsMatch(c, @"^\d+(\s*[/\-]?\s*[A-Za-z0-9]{1,4})?$");
        }

        /// <summary>
        /// MD5 of the text's UTF-8 bytes, in lowercase hexadecimal (32 characters).
        /// </summary>
        public static string GetMD5HashFromString(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads a queue print buffer: a MIME message (as Tools.MimeEncode writes it)
        /// with a base64 part. Returns the part's Content-Type as the key and its
        /// base64 content as the value. A buffer with no MIME headers is taken as plain
        /// base64 content, with an empty type.
        /// </summary>
        public static KeyValuePair<string, string> GetPrintStream(string printBuffer)
        {
            string text = (printBuffer ?? string.Empty).Replace("\r\n", "\n");

            Match boundaryMatch = Regex.Match(text, "boundary=\"?([^\";\\n]+)\"?", RegexOptions.IgnoreCase);
            if (!boundaryMatch.Success)
                return new KeyValuePair<string, string>(string.Empty, text.Trim());

            string delimiter = "--" + boundaryMatch.Groups[1].Value.Trim();
            string[] parts = text.Split(new string[] { delimiter }, StringSplitOptions.None);
            // parts[0] is the message header, the last part starts with "--" (closing)
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.StartsWith("--"))
                    break;

                int headerEnd = part.IndexOf("\n\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    continue;

                string headers = part.Substring(0, headerEnd);
                string body = part.Substring(headerEnd + 2);
                Match typeMatch = Regex.Match(headers, @"^Content-Type:\s*([^;\n]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                string contentType = typeMatch.Success ? typeMatch.Groups[1].Value.Trim() : string.Empty;
                return new KeyValuePair<string, string>(contentType, Regex.Replace(body, @"\s", string.Empty));
            }
            return new KeyValuePair<string, string>(string.Empty, string.Empty);
        }
    }
}
