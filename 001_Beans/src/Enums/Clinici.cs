namespace Beans
{
    /// <summary>
    /// Se un accertamento si può associare a una prescrizione (e quindi stampare):
    /// cart_accert.ac_prn "N" non associabile, "S" associabile. Le ricerche dei soli stampabili
    /// escludono "N", vuoto e NULL.
    /// </summary>
    public enum Associabilita
    {
        NonAssociabile,
        Associabile
    }

    /// <summary>
    /// Sezione di una descrizione clinica SOVP (cart_descriz.de_flag): S soggettivo,
    /// O oggettivo, V valutazione, P piano.
    /// </summary>
    public enum SOVPType
    {
        Soggettivo,
        Oggettivo,
        Valutazione,
        Piano
    }

    /// <summary>
    /// Unità della durata di una terapia (cart_terap.tipo_durata): G giorni, S settimane, M mesi.
    /// </summary>
    public enum TipoDurataTerapia
    {
        Giorni,
        Settimane,
        Mesi
    }
}
