using System;
using System.Collections.Generic;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility.MIME
{
    /// <summary>
    /// A MIME part: headers (Content-Type with name, Content-Transfer-Encoding,
    /// Content-Disposition), text content and any subparts if it is multipart.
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
        /// File name of the part (name parameter of Content-Type and filename of the attachment).
        /// </summary>
        public void SetName(string value)
        {
            name = value;
        }

        /// <summary>
        /// Content of the part, already in the declared encoding (e.g. base64 text).
        /// </summary>
        public void SetText(string value)
        {
            text = value ?? string.Empty;
        }

        /// <summary>
        /// The boundary between parts; null generates a new one.
        /// </summary>
        public void SetBoundary(string value)
        {
            boundary = string.IsNullOrEmpty(value) ? "----=_Part_" + Guid.NewGuid().ToString("N") : value;
        }

        /// <summary>
        /// Adds an empty subpart and returns it.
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
        /// Writes the part (headers, blank line, content or subparts) to the buffer.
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
        /// Base64 content is wrapped every 76 characters, as MIME requires; other contents
        /// are written as they are.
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
