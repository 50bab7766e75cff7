namespace Utility.SMTPEmail
{
    /// <summary>
    /// SMTP server and credentials to send with. An empty server leaves SmtpClient to the
    /// application configuration (system.net/mailSettings); empty credentials send without
    /// authentication.
    /// </summary>
    public class MailProperties
    {
        public string SmtpServer { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
