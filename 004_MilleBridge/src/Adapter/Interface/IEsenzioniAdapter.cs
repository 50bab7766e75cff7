/*
 * Read-only lookup contract over T. It finds esenzioni by codice, by codiceRegionale or by
 * descrizione with an isComplete flag, or returns the full list.
 */
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IEsenzioniAdapter<T>
    {
        List<T> GetEsenzioneFromCodice(string codice);
        List<T> GetEsenzioneFromRegionale(string codiceRegionale);
        List<T> GetEsenzioneFromDescrizione(string descrizione, bool isComplete);
        List<T> GetAnagraficaEsenzioni();
    }
}
