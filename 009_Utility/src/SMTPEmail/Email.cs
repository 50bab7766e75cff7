using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// Invio di e-mail tramite SMTP (System.Net.Mail). La porta arriva come testo dalla
    /// configurazione: vuota o non numerica lascia quella predefinita di SmtpClient. Il proxy web
    /// non si applica al protocollo SMTP, che System.Net.Mail apre sempre in connessione diretta.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Invia un messaggio HTML con un eventuale allegato in memoria.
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
        /// Invia un messaggio HTML con gli allegati in memoria della lista (può essere null).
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
        /// Invia su connessione cifrata (STARTTLS) un messaggio HTML con nome visualizzato del
        /// mittente e un eventuale file allegato (percorso; vuoto = nessun allegato).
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
        /// Destinatari multipli separati da ';' o ','.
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
