namespace Beans
{
    /// <summary>
    /// Convenzione del paziente, pazienti.pa_convenzione: S servizio sanitario nazionale,
    /// E assistito europeo/estero a carico del SSN (i due valori che la lista "solo SSN" tiene),
    /// P paziente privato.
    /// </summary>
    public enum Convenzione
    {
        SSN,
        Europeo,
        Privato
    }

    /// <summary>
    /// Sesso del paziente (pazienti.sesso "M"/"F"). M e F sono gli stessi valori di Maschio e
    /// Femmina con il nome breve che usa la coda delle prescrizioni.
    /// </summary>
    public enum Sesso
    {
        Maschio,
        Femmina,
        M = Maschio,
        F = Femmina
    }

    /// <summary>
    /// Lingua del paziente, pazienti.pa_cod_lingua: "IT" o "DE".
    /// </summary>
    public enum Lingua
    {
        Italiano,
        Tedesco
    }

    /// <summary>
    /// Livello di privacy: il numero è quello della query sulle autorizzazioni (0 nessuna,
    /// 1 titolare, 2 collaboratori, 3 esterni), che l'adapter converte con un cast, e la cifra
    /// scritta in pazienti.prv_autorizz.
    /// </summary>
    public enum LivelloPrivacy
    {
        LivelloStd = 0,
        Livello1 = 1,
        Livello2 = 2,
        Livello3 = 3
    }
}

namespace Beans
{
    /// <summary>
    /// Motivo della revoca del medico, nos_002.motivo_revoca: D decesso, T trasferimento,
    /// R revoca su richiesta. Un codice diverso è Altro (e si riscrive vuoto); nessun codice è
    /// null.
    /// </summary>
    public enum StatoRevoca
    {
        Decesso,
        Trasferimento,
        Volontaria,
        Altro
    }

    /// <summary>
    /// Consenso SOLE del paziente: autorizzazioni.attivata della riga SOLE_mmg_1, "1" o "0".
    /// </summary>
    public enum PrivacySole
    {
        NonConsentito,
        Consentito
    }

    /// <summary>
    /// Dettaglio della convenzione, scritto in cart_paz_ese come codice "_" seguito dalla lettera
    /// del tipo di assistito: R residente, D domiciliato non residente, T temporaneo (STP/ENI).
    /// </summary>
    public enum TipoAssistito
    {
        Residente,
        Domiciliato,
        Temporaneo
    }

    /// <summary>
    /// Causa della menopausa, cart_profilo.menopchir (menopausa chirurgica): "1" chirurgica,
    /// "0" naturale.
    /// </summary>
    public enum CauseMenopausa
    {
        Naturale,
        Chirurgica
    }
}
