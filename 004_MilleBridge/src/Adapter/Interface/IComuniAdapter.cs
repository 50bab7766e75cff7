/*
 * Generic lookup contract over T. Single results come by codice_istat or codice_catastale. Lists
 * come by descrizione with an isComplete flag, optionally narrowed by tipo, or by
 * codice_provincia.
 */
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IComuniAdapter<T>
    {
        T GetComuneFromCodiceIstat(string codice_istat);
        T GetComuneFromCodiceCatastale(string codice_catastale);
        List<T> GetComuniFromDescrizione(string descrizione, bool isComplete);
        List<T> GetComuniFromDescrizione(string descrizione, bool isComplete, string tipo);
        List<T> GetComuniFromProvincia(string codice_provincia);
    }
}
