namespace Beans
{
    /// <summary>
    /// Whether a test can be linked to a prescription (and so printed):
    /// cart_accert.ac_prn "N" not linkable, "S" linkable. Searches for printable tests only
    /// exclude "N", empty and NULL.
    /// </summary>
    public enum Associabilita
    {
        NonAssociabile,
        Associabile
    }

    /// <summary>
    /// Section of a SOVP clinical description (cart_descriz.de_flag): S subjective,
    /// O objective, V assessment, P plan.
    /// </summary>
    public enum SOVPType
    {
        Soggettivo,
        Oggettivo,
        Valutazione,
        Piano
    }

    /// <summary>
    /// Unit of a therapy's duration (cart_terap.tipo_durata): G days, S weeks, M months.
    /// </summary>
    public enum TipoDurataTerapia
    {
        Giorni,
        Settimane,
        Mesi
    }
}
