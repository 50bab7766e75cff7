namespace Beans
{
    /// <summary>
    /// Which vaccinations to extract: all, only booked ones (no execution date, with a
    /// due date), those with an execution date, or those with an execution date not done elsewhere.
    /// The last two filter the period on va_data instead of data_open.
    /// </summary>
    public enum TipoEstrazioneVaccino
    {
        Tutti,
        Prenotati,
        EseguitiInFuturo,
        EseguitiOPrenotati
    }

    /// <summary>
    /// Fixed-length fields packed in the vaccino_ext value of cart_virtual, in the order in
    /// which they appear: the adapter reads them by iterating Enum.GetValues.
    /// </summary>
    public enum VaccinoExtEnum
    {
        Gravidanza,
        CatRischioPrimario,
        CatRischioSecondario,
        CatRischioSecuritaria,
        LuogoCodice,
        Pregresso,
        Tampone,
        RecapitoEmail,
        RecapitoCellulare,
        AccompagnatoreTipoVerificaDocumento,
        AccompagnatoreCodiceFiscale
    }

    /// <summary>
    /// Role of a risk category on a vaccination: the single category of the ora column,
    /// or primary, secondary and safety categories read from vaccino_ext.
    /// </summary>
    public enum TipoCategoriaRischio
    {
        Singola,
        Primaria,
        Secondaria,
        Sicurezza
    }

    /// <summary>
    /// Adverse reactions recorded on a vaccination, in the order of the positions where they
    /// are written (0..4).
    /// </summary>
    public enum TipoReazioneAvversa
    {
        ReazioneFebbrile = 0,
        ReazioneInfiltrato = 1,
        ReazioneRiassorbimento = 2,
        ReazioneSistemica = 3,
        ReazioneAlRiflesso = 4
    }

    /// <summary>
    /// Where the vaccination was given, from the cart_vaccini.fatto_io flag: in the surgery by the
    /// doctor (S, or A when the vaccine is supplied by the ASL) or elsewhere (X, the letter that
    /// the EseguitiOPrenotati extraction excludes). See Utils.StringToLuogoEsecuzioneVaccino.
    /// </summary>
    public enum LuogoEsecuzioneVaccino
    {
        Studio,
        Altrove
    }
}
