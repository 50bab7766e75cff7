using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// Sends e-mail through SMTP (System.Net.Mail). The port comes as text from the
    /// configuration: empty or non-numeric keeps the SmtpClient default. The web proxy
    /// does not apply to SMTP, which System.Net.Mail always opens as a direct connection.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Sends an HTML message with an optional in-memory attachment.
        /// </summary>
        public void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name,
            string strBody, string port, MailProperties mailProp, WebProxy proxy)
        {
            List<PDFMemoryItem> attachments = new List<PDFMemoryItem>();
            if (stream_to_attach != null)
                attachments.Add(new PDFMemoryItem(stream_to_attach, stream_attach_name));
            sendEmail(strFrom, strTo, strSubject, attachments, strBody, port, mailProp, proxy);
        }

        /// <summary>
        /// Sends an HTML message with the in-memory attachments of the list (may be null).
        /// </summary>
        public void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach,
            string strBody, string port, MailProperties mailProp, WebProxy proxy)
        {
            using (MailMessage message = CreateMessage(strFrom, null, strTo, strSubject, strBody))
            {
                if (stream_list_to_attach != null)
                {
                    foreach (PDFMemoryItem item in stream_list_to_attach)
                    {
                        if (item?.Stream == null)
                            continue;
                        item.Stream.Position = 0;
                        message.Attachments.Add(new Attachment(item.Stream, item.FileName));
                    }
                }
                Send(message, port, mailProp, false);
            }
        }

        /// <summary>
        /// Sends over an encrypted connection (STARTTLS) an HTML message with the sender's
        /// display name and an optional attached file (path; empty = no attachment).
        /// </summary>
        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string port,
            string displayname, MailProperties mailProp, WebProxy proxy)
        {
            using (MailMessage message = CreateMessage(from, displayname, to, subject, body))
            {
                if (!string.IsNullOrEmpty(file_to_attach))
                    message.Attachments.Add(new Attachment(file_to_attach));
                Send(message, port, mailProp, true);
            }
        }

        /// <summary>
        /// Multiple recipients separated by ';' or ','.
        /// </summary>
        private static MailMessage CreateMessage(string from, string displayName, string to, string subject, string body)
        {
            MailMessage message = new MailMessage();
            message.From = string.IsNullOrEmpty(displayName) ? new MailAddress(from) : new MailAddress(from, displayName, Encoding.UTF8);
            foreach (string recipient in (to ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                message.To.Add(recipient.Trim());
            }
            message.Subject = subject;
            message.SubjectEncoding = Encoding.UTF8;
            message.Body = body;
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;
            return message;
        }

        private static void Send(MailMessage message, string port, MailProperties mailProp, bool enableSsl)
        {
            using (SmtpClient client = new SmtpClient())
            {
                if (!string.IsNullOrEmpty(mailProp?.SmtpServer))
                    client.Host = mailProp.SmtpServer;

                int portNumber;
                if (!string.IsNullOrWhiteSpace(port) && int.TryParse(port.Trim(), out portNumber))
                    client.Port = portNumber;

                if (!string.IsNullOrEmpty(mailProp?.Username))
                {
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(mailProp.Username, mailProp.Password);
                }

                client.EnableSsl = enableSsl;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.Send(message);
            }
        }
    }
}
