namespace Beans.Enums
{
    /// <summary>
    /// Tipo di dati scaricati dall'aggiornamento via web: il catalogo, le tabelle di sistema di
    /// Millewin o il PharmaBook.
    /// </summary>
    public enum DataType
    {
        Catalogo,
        Mille,
        PharmaBook
    }
}
