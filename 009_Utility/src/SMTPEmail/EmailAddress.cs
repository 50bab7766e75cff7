using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// An e-mail address and its validity: local@domain form, with a domain that has at least
    /// one dot and a suffix of two or more letters, no spaces and no display name.
    /// </summary>
    public class EmailAddress
    {
        private static readonly Regex Pattern = new Regex(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$",
            RegexOptions.Compiled);

        public string Address { get; private set; }

        public EmailAddress(string address)
        {
            Address = address == null ? null : address.Trim();
        }

        public bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(Address) || !Pattern.IsMatch(Address))
                    return false;
                try
                {
                    return new MailAddress(Address).Address == Address;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }
    }
}
