/*
 * Holds a SOAP security token's user, validity times, assertion and request context, and decides
 * whether the token may still be used. A token is accepted only for the context it was issued for
 * and only inside its validity window, ending five minutes early.
 */
using System;


namespace Utility.SoapClient
{
    [Serializable]
    public class SoapSecurityToken
    {
        private string username;
        private DateTime created;
        private DateTime expires;
        private string assertion;
        private string valueType;
        private string requestContext;


        public string Username
        {
            get { return username; }
            set { username = value; }
        }
        public DateTime Created
        {
            get { return created; }
            set { created = value; }
        }
        public DateTime Expires
        {
            get { return expires; }
            set { expires = value; }
        }
        public string Assertion
        {
            get { return assertion; }
            set { assertion = value; }
        }
        public string ValueType
        {
            get { return valueType; }
            set { valueType = value; }
        }
        public string RequestContext
        {
            get { return requestContext; }
            set { requestContext = value; }
        }


        /// <summary>
        /// Returns true only when the context matches exactly (two nulls count as equal) and now
        /// falls from Created up to, but not including, five minutes before Expires.
        /// </summary>
        public bool isValid(string context, DateTime now)
        {
            //Il contesto deve coincidere
            if (context != RequestContext)
                return false;

            //Il token deve essere ancora valido
            DateTime start = Created.ToUniversalTime();
            DateTime end = Expires.ToUniversalTime();
            // now is compared as given while both bounds are converted to UTC, so callers must
            // pass a UTC time. Example: Created 10:00, Expires 11:00 gives true from 10:00 to
            // 10:54:59 and false from 10:55.
            if (now.CompareTo(start) >= 0 && now.CompareTo(end.AddMinutes(-5)) < 0)
                return true;

            return false;
        }

    }
}
