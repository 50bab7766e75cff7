/*
 * Declares lookups that return users of type T by id, cf, username or TipoUtente role. It also
 * covers association queries in both directions, guest and network listings, and deletion by user
 * id.
 */
using System.Collections.Generic;
using Eu.Teltaza.MilleCommons.Beans;
using Beans.Interface;

namespace MilleBridge.Adapter.Interface
{
    public interface IUserAdapter<T>
    {
        List<T> GetAssociati(IIdMw idMW);
        List<T> GetTitolariACuiSonoAssociato(IIdMw idMW);
        T GetUserFromId(string idMW);
        T GetUserFromCF(string cf);
        T GetUserFromUsername(string username);
        List<T> GetList(TipoUtente role);
        List<T> GetList(string cf, TipoUtente role);
        List<T> GetList();
        List<T> GetOspiti();
        List<T> GetUtentiMedicinaDiRete(string userid);
        List<T> GetUsersInNetwork(string accesso_pubblico);
        bool DeleteUser(string userId);
    }
}
