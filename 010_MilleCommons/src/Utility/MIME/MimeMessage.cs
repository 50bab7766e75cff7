using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility.MIME
{
    /// <summary>
    /// MIME message: the main part plus the MIME-Version header.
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
