/*
 * Read-only lookup contract over T. It finds one item by codiceMinsan, or lists them by name, by
 * region and ASL code, by principioAttivo, or through fixed category queries.
 */
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IFarmacoAdapter<T>
    {
        T GetFarmacoByMinsan(string codiceMinsan);
        List<T> GetFarmacoByName(string name, bool isNameExact);
        List<T> GetDPC(string codiceRegione, string codiceASL);
        List<T> GetPsicotropi();
        List<T> GetFarmaciByPrincipioAttivo(string principioAttivo);
        List<T> GetEparine();
        List<T> GetFarmaceuticaPresidi();
    }
}
