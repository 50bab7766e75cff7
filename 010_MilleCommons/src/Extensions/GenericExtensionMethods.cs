using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    /// <summary>
    /// Estensioni di uso generale su stringhe e dizionari di parametri.
    /// La codifica esadecimale è di due cifre maiuscole per carattere, sui byte ISO-8859-1 del
    /// testo: "AB1" dà "414231" e viceversa. È la forma esadecimale degli id Millewin (IdEsa) e dei
    /// patient_id nelle code.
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
        /// Inverso di StringToHex. Un testo di lunghezza dispari o con caratteri non esadecimali
        /// solleva FormatException.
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
        /// In esadecimale solo se la stringa ha la lunghezza dell'id in chiaro (vedi
        /// Utility.Tools.ConvertToHexIfNeeded).
        /// </summary>
        public static string ConvertToHexIfNeeded(this string inputString, int lengthPreHex)
        {
            return global::Utility.Tools.ConvertToHexIfNeeded(inputString, lengthPreHex);
        }

        /// <summary>
        /// Letterale SQL tra apici con gli apici interni raddoppiati: O'Neil dà 'O''Neil'. Null dà
        /// il letterale null.
        /// </summary>
        public static string ToQuote(this string value)
        {
            return value == null ? "null" : "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Valore logico di un flag testuale (vedi Utility.GenericUtils.string2logic).
        /// </summary>
        public static bool StringToLogic(this string value)
        {
            return global::Utility.GenericUtils.string2logic(value);
        }

        /// <summary>
        /// Il valore della chiave, o il default del tipo (null per stringhe e oggetti) se la chiave
        /// non c'è.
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
        /// Il valore testuale del parametro di coda, null se il parametro non c'è.
        /// </summary>
        public static string GetParameter(this Dictionary<string, global::Beans.Commons.QueueParameter> parameters, string key)
        {
            global::Beans.Commons.QueueParameter parameter = GetParameter<global::Beans.Commons.QueueParameter>(parameters, key);
            return parameter?.Value;
        }

        /// <summary>
        /// I parametri di coda come XML: &lt;params&gt;&lt;param name="..."&gt;valore&lt;/param&gt;...&lt;/params&gt;.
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
        /// Inverso di EncodeParameters: da XML &lt;params&gt; a dizionario nome/valore. Un testo vuoto
        /// dà un dizionario vuoto.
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
