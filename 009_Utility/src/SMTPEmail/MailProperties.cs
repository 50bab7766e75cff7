namespace Utility.SMTPEmail
{
    /// <summary>
    /// Server SMTP e credenziali con cui inviare. Un server vuoto lascia a SmtpClient la
    /// configurazione dell'applicazione (system.net/mailSettings); credenziali vuote inviano senza
    /// autenticazione.
    /// </summary>
    public class MailProperties
    {
        public string SmtpServer { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
