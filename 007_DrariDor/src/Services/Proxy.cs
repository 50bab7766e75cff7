/*
 * Keeps a server value with a user name and password, set only by a constructor and then read
 * through getters with no setters.
 */
using SyncMLLibCommon;
using System.Windows;

namespace DrariDor.Services
{
    public class Proxy
    {
        private string _server = string.Empty;
        private string _user_name = string.Empty;
        private string _user_password = string.Empty;

        /// <summary>
        /// All three values stay empty strings, because the fields start empty and nothing else
        /// writes them.
        /// </summary>
        public Proxy() { }

        /// <summary>
        /// Arguments are stored unchecked, so a null passed here is what the matching getter
        /// returns.
        /// </summary>
        public Proxy(string server, string user, string password)
        {
            _server = server;
            _user_name = user;
            _user_password = password;
        }

        public string Server
        {
            get { return _server; }
        }

        public string User
        {
            get { return _user_name; }
        }

        public string Password
        {
            get { return _user_password; }
        }
    }
}
