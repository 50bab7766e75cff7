using System;
using System.Collections.Generic;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility.MIME
{
    /// <summary>
    /// Una parte MIME: intestazioni (Content-Type con nome, Content-Transfer-Encoding,
    /// Content-Disposition), contenuto testuale ed eventuali sottoparti se è multipart.
    /// </summary>
    public class MimeBody
    {
        protected const string CRLF = "\r\n";
        private const int MAX_LINE = 76;

        protected string contentType = "text/plain";
        protected string boundary;
        private string transferEncoding;
        private string name;
        private string text = string.Empty;
        private readonly List<MimeBody> parts = new List<MimeBody>();

        public void SetContentType(string value)
        {
            contentType = value;
        }

        public void SetTransferEncoding(string value)
        {
            transferEncoding = value;
        }

        /// <summary>
        /// Nome del file della parte (parametro name del Content-Type e filename dell'allegato).
        /// </summary>
        public void SetName(string value)
        {
            name = value;
        }

        /// <summary>
        /// Contenuto della parte, già nella codifica dichiarata (es. testo base64).
        /// </summary>
        public void SetText(string value)
        {
            text = value ?? string.Empty;
        }

        /// <summary>
        /// Il separatore delle parti; null ne genera uno nuovo.
        /// </summary>
        public void SetBoundary(string value)
        {
            boundary = string.IsNullOrEmpty(value) ? "----=_Part_" + Guid.NewGuid().ToString("N") : value;
        }

        /// <summary>
        /// Aggiunge una sottoparte vuota e la restituisce.
        /// </summary>
        public MimeBody CreatePart()
        {
            if (boundary == null)
                SetBoundary(null);
            MimeBody part = new MimeBody();
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// Scrive la parte (intestazioni, riga vuota, contenuto o sottoparti) nel buffer.
        /// </summary>
        public void StoreBody(StringBuilder sb)
        {
            StoreHeaders(sb);
            sb.Append(CRLF);

            if (parts.Count > 0)
            {
                sb.Append("This is a multi-part message in MIME format.").Append(CRLF).Append(CRLF);
                foreach (MimeBody part in parts)
                {
                    sb.Append("--").Append(boundary).Append(CRLF);
                    part.StoreBody(sb);
                    sb.Append(CRLF);
                }
                sb.Append("--").Append(boundary).Append("--").Append(CRLF);
            }
            else
            {
                AppendText(sb);
            }
        }

        protected virtual void StoreHeaders(StringBuilder sb)
        {
            sb.Append("Content-Type: ").Append(contentType);
            if (parts.Count > 0 && boundary != null)
                sb.Append(";").Append(CRLF).Append("\tboundary=\"").Append(boundary).Append("\"");
            if (!string.IsNullOrEmpty(name))
                sb.Append(";").Append(CRLF).Append("\tname=\"").Append(name).Append("\"");
            sb.Append(CRLF);

            if (!string.IsNullOrEmpty(transferEncoding))
                sb.Append("Content-Transfer-Encoding: ").Append(transferEncoding).Append(CRLF);

            if (!string.IsNullOrEmpty(name))
                sb.Append("Content-Disposition: attachment;").Append(CRLF).Append("\tfilename=\"").Append(name).Append("\"").Append(CRLF);
        }

        /// <summary>
        /// Il contenuto base64 va a capo ogni 76 caratteri, come vuole MIME; gli altri contenuti
        /// sono scritti come sono.
        /// </summary>
        private void AppendText(StringBuilder sb)
        {
            if ("base64".Equals(transferEncoding, StringComparison.OrdinalIgnoreCase))
            {
                string compact = text.Replace("\r", string.Empty).Replace("\n", string.Empty);
                for (int i = 0; i < compact.Length; i += MAX_LINE)
                {
                    sb.Append(compact, i, Math.Min(MAX_LINE, compact.Length - i)).Append(CRLF);
                }
            }
            else
            {
                sb.Append(text);
                if (!text.EndsWith(CRLF))
                    sb.Append(CRLF);
            }
        }
    }
}
