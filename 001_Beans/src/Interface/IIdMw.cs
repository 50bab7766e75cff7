using Eu.Teltaza.MilleCommons.Beans;

namespace Beans.Interface
{
    /// <summary>
    /// Identificativo di un oggetto Millewin (utente, paziente o generico). Due identificativi
    /// sono uguali quando hanno lo stesso IdStr, qualunque sia la classe che li ha costruiti:
    /// gli adapter raggruppano per IIdMw nei dizionari.
    /// </summary>
    public interface IIdMw : IId
    {
    }
}
