/*
 * Static helpers that send mail through the Email class of the SMTP utility, taking the SMTP port
 * from the national properties. Older overloads forward with a null proxy. Overloads that take a
 * proxy server, user and password build a WebProxy, install it as the process-wide default, and
 * forward to the WebProxy overload. Each chain ends in an overload that reads the port and calls a
 * new Email instance. Nothing here catches exceptions, so errors from settings, proxy setup or
 * sending reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Utility.SMTPEmail;
using DAO.Millewin;

namespace DAO_BASE
{
    public class MailManager
    {
        /// <summary>
        /// Ritorna porta server smtp da registri come stringa.
        /// </summary>
        /// <returns></returns>
        private static string GetSmtpPortByRegistry()
        {
            // Reads smtpMailServerPort from the section with an empty name. A null setting is
            // returned as null, a non-string value makes the cast throw, and the text is not
            // parsed here.
            string registryKeyName = "smtpMailServerPort";
            string port = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", registryKeyName);
            return port;
        }

        /// <summary>
        /// Invio email con o senza attachment opzionale.
        /// </summary>
        /// <param name="strFrom"></param>
        /// <param name="strTo"></param>
        /// <param name="strSubject"></param>
        /// <param name="stream_to_attach"></param>
        /// <param name="stream_attach_name"></param>
        /// <param name="strBody"></param>
        /// <param name="mailProp"></param>
        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, MailProperties mailProp, WebProxy proxy)", false)]
        public static void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name,
                                         string strBody, MailProperties mailProp)
        {
            // Forwards with a null proxy.
            sendEmail(strFrom, strTo, strSubject, stream_to_attach, stream_attach_name, strBody, mailProp, null);
        }

        /// <summary>
        /// Reads the port on every send and passes everything, including a possibly null proxy, to
        /// a new Email instance.
        /// </summary>
        public static void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name,
                                         string strBody, MailProperties mailProp, WebProxy proxy)
        {
            string portS = GetSmtpPortByRegistry();
            Email email = new Email();
            email.sendEmail(strFrom, strTo, strSubject, stream_to_attach, stream_attach_name, strBody, portS, mailProp, proxy);
        }

        /// <summary>
        /// Invio email con lista attachments opzionali.
        /// </summary>
        /// <param name="strFrom"></param>
        /// <param name="strTo"></param>
        /// <param name="strSubject"></param>
        /// <param name="stream_list_to_attach"></param>
        /// <param name="strBody"></param>
        /// <param name="mailProp"></param>
        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, List < PDFMemoryItem > stream_list_to_attach, string strBody, MailProperties mailProp, WebProxy proxy", false)]
        public static void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach,
                                      string strBody, MailProperties mailProp)
        {
            // Forwards with a null proxy.
            sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, mailProp, null);
        }

        /// <summary>
        /// An empty proxySrv sends with a null proxy and leaves the default proxy untouched.
        /// Explicit credentials are used only when both user and password are non-empty; otherwise
        /// the logged-on Windows user's credentials are used.
        /// </summary>
        public static void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach,
                                      string strBody, MailProperties mailProp, string proxySrv, string proxyUsr, string proxyPwd)
        {
            WebProxy proxy = null;
            if (!string.IsNullOrEmpty(proxySrv))
            {
                // The true argument makes requests to local addresses bypass the proxy.
                proxy = new WebProxy(proxySrv, true);
                if (!string.IsNullOrEmpty(proxyUsr) && !string.IsNullOrEmpty(proxyPwd))
                {
                    //create a credential  
                    proxy.Credentials = new NetworkCredential(proxyUsr, proxyPwd);
                }
                else
                {
                    //use default credential of currently logged windows user  
                    proxy.UseDefaultCredentials = true;
                }
                //set default proxy for whole application to proxy created here  
                System.Net.WebRequest.DefaultWebProxy = proxy;
            }
            // Setting WebRequest.DefaultWebProxy above changes the proxy for every later
            // WebRequest in the process, not just this mail.
            sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, mailProp, proxy);
        }

        public static void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach,
                                      string strBody, MailProperties mailProp, WebProxy proxy)
        {
            // Final step of the list-attachment chain: reads the port and hands the attachment
            // list to Email.
            string portS = GetSmtpPortByRegistry();
            Email email = new Email();
            email.sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, portS, mailProp, proxy);
        }

        /// <summary>
        /// Invio email autenticate SSL con attachment opzionale.
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="subject"></param>
        /// <param name="file_to_attach"></param>
        /// <param name="body"></param>
        [Obsolete("Utilizzare SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string displayname, MailProperties mailProp, WebProxy proxy)", false)]
        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body)
        {
            // Forwards with an empty display name, no MailProperties and no proxy.
            SendEmailSSL(from, to, subject, file_to_attach, body, string.Empty, null, null);
        }

        [Obsolete("Utilizzare SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string displayname, MailProperties mailProp, WebProxy proxy)", false)]
        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body
            , string displayname, MailProperties mailProp)
        {
            SendEmailSSL(from, to, subject, file_to_attach, body, displayname, mailProp, null);
        }

        /// <summary>
        /// Applies the same proxy setup and the same process-wide default change as the
        /// proxy-string sendEmail overload, then forwards to the WebProxy overload.
        /// </summary>
        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body
            , string displayname, MailProperties mailProp, string proxySrv, string proxyUsr, string proxyPwd)
        {
            string portS = GetSmtpPortByRegistry();
            WebProxy proxy = null;
            if (!string.IsNullOrEmpty(proxySrv))
            {
                proxy = new WebProxy(proxySrv, true);
                if (!string.IsNullOrEmpty(proxyUsr) && !string.IsNullOrEmpty(proxyPwd))
                {
                    //create a credential  
                    proxy.Credentials = new NetworkCredential(proxyUsr, proxyPwd);
                }
                else
                {
                    //use default credential of currently logged windows user  
                    proxy.UseDefaultCredentials = true;
                }
                //set default proxy for whole application to proxy created here  
                System.Net.WebRequest.DefaultWebProxy = proxy;
            }
            SendEmailSSL(from, to, subject, file_to_attach, body, displayname, mailProp, proxy);
        }

        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body
            , string displayname, MailProperties mailProp, WebProxy proxy)
        {
            // Final step of the SSL chain: reads the port again and passes the attachment file
            // path unchanged to Email.SendEmailSSL.
            string portS = GetSmtpPortByRegistry();
            Email email = new Email();
            email.SendEmailSSL(from, to, subject, file_to_attach, body, portS, displayname, mailProp, proxy);
        }
    }
}
