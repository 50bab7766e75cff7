using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    /// <summary>
    /// General-purpose extensions on strings and parameter dictionaries.
    /// The hexadecimal encoding is two upper-case digits per character, on the ISO-8859-1 bytes of
    /// the text: "AB1" gives "414231" and back. It is the hexadecimal form of Millewin ids (IdEsa) and
    /// of patient_id in queues.
    /// </summary>
    public static class GenericExtensionMethods
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public static string StringToHex(this string text)
        {
            if (text == null)
                return null;

            StringBuilder sb = new StringBuilder(text.Length * 2);
            foreach (byte b in Latin1.GetBytes(text))
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The reverse of StringToHex. A text of odd length or with non-hexadecimal characters
        /// throws FormatException.
        /// </summary>
        public static string HexToString(this string hex)
        {
            if (hex == null)
                return null;

            if (hex.Length % 2 != 0)
                throw new FormatException("Stringa esadecimale di lunghezza dispari: " + hex);

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return Latin1.GetString(bytes);
        }

        /// <summary>
        /// In hexadecimal only if the string has the length of the plain id (see
        /// Utility.Tools.ConvertToHexIfNeeded).
        /// </summary>
        public static string ConvertToHexIfNeeded(this string inputString, int lengthPreHex)
        {
            return global::Utility.Tools.ConvertToHexIfNeeded(inputString, lengthPreHex);
        }

        /// <summary>
        /// SQL literal in single quotes, inner quotes doubled: O'Neil gives 'O''Neil'. Null gives
        /// the literal null.
        /// </summary>
        public static string ToQuote(this string value)
        {
            return value == null ? "null" : "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Boolean value of a text flag (see Utility.GenericUtils.string2logic).
        /// </summary>
        public static bool StringToLogic(this string value)
        {
            return global::Utility.GenericUtils.string2logic(value);
        }

        /// <summary>
        /// The value of the key, or the type's default (null for strings and objects) if the key
        /// is missing.
        /// </summary>
        public static TValue GetParameter<TValue>(this Dictionary<string, TValue> parameters, string key)
        {
            TValue value;
            if (parameters != null && key != null && parameters.TryGetValue(key, out value))
            {
                return value;
            }
            return default(TValue);
        }

        /// <summary>
        /// The text value of the queue parameter, null if the parameter is missing.
        /// </summary>
        public static string GetParameter(this Dictionary<string, global::Beans.Commons.QueueParameter> parameters, string key)
        {
            global::Beans.Commons.QueueParameter parameter = GetParameter<global::Beans.Commons.QueueParameter>(parameters, key);
            return parameter?.Value;
        }

        /// <summary>
        /// The queue parameters as XML: &lt;params&gt;&lt;param name="..."&gt;valore&lt;/param&gt;...&lt;/params&gt;.
        /// </summary>
        public static string EncodeParameters(this Dictionary<string, global::Beans.Commons.QueueParameter> parameters)
        {
            XElement root = new XElement("params");
            if (parameters != null)
            {
                foreach (KeyValuePair<string, global::Beans.Commons.QueueParameter> p in parameters)
                {
                    root.Add(new XElement("param", new XAttribute("name", p.Key), p.Value?.Value ?? string.Empty));
                }
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The reverse of EncodeParameters: from &lt;params&gt; XML to a name/value dictionary. An empty
        /// text gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> DecodeFromParamsXml(this string paramsXml)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(paramsXml))
                return result;

            foreach (XElement p in XElement.Parse(paramsXml).Elements("param"))
            {
                string name = (string)p.Attribute("name");
                if (name != null)
                    result[name] = p.Value;
            }
            return result;
        }
    }
}
