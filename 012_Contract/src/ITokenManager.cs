using System;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Token cache by token name and tax code.
    /// </summary>
    public interface ITokenManager
    {
        T GetToken<T>(string tokenName, string cf) where T : class;

        bool PutToken<T>(T token, string tokenName, string cf, DateTime Expires) where T : class;

        bool RemoveToken(string tokenName, string cf);
    }
}
