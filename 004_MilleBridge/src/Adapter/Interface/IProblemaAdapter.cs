/*
 * Read-only generic lookup contract over T. It finds items by an ICD9 code, exactly or
 * generically, or by name with exact-match and prescribability flags, or by original name.
 */
using Beans.Interface;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IProblemaAdapter<T>
    {
        List<T> GetProblemByICD9(string codeICD9);
        List<T> GetProblemByICD9generico(string codeICD9);
        List<T> GetProblemByICD9generico(string codeICD9, bool isExact);
        List<T> GetProblemByName(string name, bool isNameExact, bool soloPrescrivibile);
        /// <summary>
        /// Inserts caseSensitive between isNameExact and soloPrescrivibile of the three-argument
        /// overload.
        /// </summary>
        List<T> GetProblemByName(string name, bool isNameExact, bool caseSensitive, bool soloPrescrivibile);
        List<T> GetProblemByOriginalName(string name, bool isNameExact);
        
    }
}
