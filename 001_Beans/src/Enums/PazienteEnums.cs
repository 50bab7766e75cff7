namespace Beans
{
    /// <summary>
    /// Patient's coverage, pazienti.pa_convenzione: S national health service,
    /// E European/foreign patient covered by the SSN (the two values the "SSN only" list keeps),
    /// P private patient.
    /// </summary>
    public enum Convenzione
    {
        SSN,
        Europeo,
        Privato
    }

    /// <summary>
    /// Patient's sex (pazienti.sesso "M"/"F"). M and F are the same values as Maschio and
    /// Femmina, with the short name used by the prescription queue.
    /// </summary>
    public enum Sesso
    {
        Maschio,
        Femmina,
        M = Maschio,
        F = Femmina
    }

    /// <summary>
    /// Patient's language, pazienti.pa_cod_lingua: "IT" or "DE".
    /// </summary>
    public enum Lingua
    {
        Italiano,
        Tedesco
    }

    /// <summary>
    /// Privacy level: the number is the one of the authorizations query (0 none,
    /// 1 holder, 2 associates, 3 external), which the adapter converts with a cast, and the digit
    /// written in pazienti.prv_autorizz.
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
    /// Reason for the doctor's revocation, nos_002.motivo_revoca: D death, T transfer,
    /// R revocation on request. Any other code is Altro (and is written back empty); no code is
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
    /// Patient's SOLE consent: autorizzazioni.attivata of the SOLE_mmg_1 row, "1" or "0".
    /// </summary>
    public enum PrivacySole
    {
        NonConsentito,
        Consentito
    }

    /// <summary>
    /// Coverage detail, written in cart_paz_ese as the code "_" followed by the letter
    /// of the patient type: R resident, D domiciled non-resident, T temporary (STP/ENI).
    /// </summary>
    public enum TipoAssistito
    {
        Residente,
        Domiciliato,
        Temporaneo
    }

    /// <summary>
    /// Cause of menopause, cart_profilo.menopchir (surgical menopause): "1" surgical,
    /// "0" natural.
    /// </summary>
    public enum CauseMenopausa
    {
        Naturale,
        Chirurgica
    }
}
