namespace Beans
{
    /// <summary>
    /// Quali vaccinazioni estrarre: tutte, le sole prenotate (senza data di esecuzione e con
    /// scadenza), quelle con data di esecuzione, o quelle con data di esecuzione non fatte altrove.
    /// Le ultime due filtrano il periodo su va_data invece che su data_open.
    /// </summary>
    public enum TipoEstrazioneVaccino
    {
        Tutti,
        Prenotati,
        EseguitiInFuturo,
        EseguitiOPrenotati
    }

    /// <summary>
    /// Campi impaccati a lunghezza fissa nel valore vaccino_ext di cart_virtual, nell'ordine in
    /// cui vi compaiono: l'adapter li legge scorrendo Enum.GetValues.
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
    /// Ruolo di una categoria di rischio su una vaccinazione: la categoria singola della colonna
    /// ora, oppure primaria, secondaria e di sicurezza lette da vaccino_ext.
    /// </summary>
    public enum TipoCategoriaRischio
    {
        Singola,
        Primaria,
        Secondaria,
        Sicurezza
    }

    /// <summary>
    /// Reazioni avverse registrate su una vaccinazione, nell'ordine delle posizioni in cui sono
    /// scritte (0..4).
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
    /// Dove è stata eseguita la vaccinazione, dal flag cart_vaccini.fatto_io: in studio dal
    /// medico (S, oppure A quando il vaccino è fornito dall'ASL) o altrove (X, la lettera che
    /// l'estrazione EseguitiOPrenotati esclude). Vedi Utils.StringToLuogoEsecuzioneVaccino.
    /// </summary>
    public enum LuogoEsecuzioneVaccino
    {
        Studio,
        Altrove
    }
}
