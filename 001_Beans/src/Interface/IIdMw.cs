using Eu.Teltaza.MilleCommons.Beans;

namespace Beans.Interface
{
    /// <summary>
    /// Identifier of a Millewin object (user, patient or generic). Two identifiers
    /// are equal when they have the same IdStr, whatever class built them:
    /// the adapters group by IIdMw in dictionaries.
    /// </summary>
    public interface IIdMw : IId
    {
    }
}
