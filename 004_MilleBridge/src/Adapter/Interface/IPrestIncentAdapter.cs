/*
 * Generic lookup contract over T that finds one item by idPpip or lists them by name with an
 * isNameExact flag.
 */
using Beans.Interface;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPrestIncentAdapter<T>
    {
        T GetPrestazioneIncentivanteByID(string idPpip);
        List<T> GetPrestazioneIncentivanteByName(string name, bool isNameExact);

    }
}
