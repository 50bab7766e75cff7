namespace Beans
{
    /// <summary>
    /// Type of an attachment, cart_immagini.tipo: T text, I image, A attached document,
    /// X page of a multi-page attachment (page 0 carries the record's rowid, the following pages
    /// carry it in note). The letters are converted by Utils.ConvertTipoAllegato.
    /// </summary>
    public enum TipoAllegato
    {
        Testo,
        Immagine,
        Documento,
        Multiplo
    }
}
