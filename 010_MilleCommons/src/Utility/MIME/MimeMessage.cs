using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility.MIME
{
    /// <summary>
    /// Messaggio MIME: la parte principale con in più l'intestazione MIME-Version.
    /// </summary>
    public class MimeMessage : MimeBody
    {
        private string version;

        public void Setversion(string value = "1.0")
        {
            version = value;
        }

        protected override void StoreHeaders(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(version))
                sb.Append("MIME-Version: ").Append(version).Append(CRLF);
            base.StoreHeaders(sb);
        }
    }
}
