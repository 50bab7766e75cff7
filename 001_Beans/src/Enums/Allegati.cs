namespace Beans
{
    /// <summary>
    /// Tipo di un allegato di cart_immagini.tipo: T testo, I immagine, A documento allegato,
    /// X pagina di un allegato multiplo (la pagina 0 porta il rowid del record, le successive lo
    /// portano in note). Le lettere sono convertite da Utils.ConvertTipoAllegato.
    /// </summary>
    public enum TipoAllegato
    {
        Testo,
        Immagine,
        Documento,
        Multiplo
    }
}
