/*
 * Stores tokens in a per-instance dictionary under the key tokenName + "_" + cf, so GetToken and
 * RemoveToken find a token only with the same name and cf pair that PutToken used. For example,
 * ("auth", "ABC") becomes the key "auth_ABC".
 */
using System;
using System.Collections.Generic;
using Elvetia.Millewin.Contract;

namespace DAO_BASE
{
    public class MemoryTokenManager : ITokenManager
    {
        private Dictionary<string, Object> tokensMap = new Dictionary<string, Object>();

        public T GetToken<T>(string tokenName, string cf) where T : class
        {
            T token = null;
            string key = tokenName + "_" + cf;
            if (tokensMap.ContainsKey(key))
            {
                // The cast is direct, so a stored token of another type throws
                // InvalidCastException here instead of returning null.
                token = (T)tokensMap[key];
            }
            return token;

        }

        public bool PutToken<T>(T token, string tokenName, string cf, DateTime Expires) where T : class
        {
            string key = tokenName + "_" + cf;
            // Removing before adding lets a later PutToken replace an existing token rather than
            // make Dictionary.Add throw on a duplicate key.
            if (tokensMap.ContainsKey(key))
            {
                tokensMap.Remove(key);
            }
            tokensMap.Add(key, token);

            return true;
        }

        public bool RemoveToken(string tokenName, string cf)
        {
            string key = tokenName + "_" + cf;
            if (tokensMap.ContainsKey(key))
            {
                return (tokensMap.Remove(key));
            }
            else
            {
                // A key that is already absent counts as a successful removal.
                return true;
            }

        }
    }
}
