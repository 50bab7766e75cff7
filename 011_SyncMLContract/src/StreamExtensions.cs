using System;
using System.Text;

namespace SyncMLContract
{
    /// <summary>
    /// The streams exchanged by SyncEngine: UTF-8 text, deflated, as base64.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// UTF-8 bytes of the text, deflated and written as base64.
        /// </summary>
        public static string CompressedBase64String(this string text)
        {
            byte[] compressed = Utility.Tools.DeflateData(Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(compressed);
        }

        /// <summary>
        /// The reverse of CompressedBase64String: base64 decoded, inflated, read as UTF-8.
        /// </summary>
        public static string UncompressedString(this string base64)
        {
            byte[] data = Utility.Tools.DecompressData(Convert.FromBase64String(base64));
            return Encoding.UTF8.GetString(data);
        }
    }
}
