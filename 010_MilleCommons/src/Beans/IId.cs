namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Millewin identifier in its two forms: IdStr is the text as stored in the database
    /// columns (codice, userid, fi_medi...), IdEsa the same text in hexadecimal, the form
    /// used in queues and in sync messages.
    /// </summary>
    public interface IId
    {
        string IdStr { get; }
        string IdEsa { get; }
    }
}
