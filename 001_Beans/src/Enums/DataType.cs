namespace Beans.Enums
{
    /// <summary>
    /// Type of data downloaded by the web update: the catalogue, the Millewin system
    /// tables or the PharmaBook.
    /// </summary>
    public enum DataType
    {
        Catalogo,
        Mille,
        PharmaBook
    }
}
