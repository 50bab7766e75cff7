namespace Beans
{
    /// <summary>
    /// Extra fields of a referral packed into a single text between markers
    /// (see ImpegnativaUtils).
    /// </summary>
    public enum ExtendedImpegnativaType
    {
        NRE,
        NRBE,
        PINNRBE,
        SAC_PROTOCOL,
        PROTOCOLLO,
        PROGETTO,
        TIPO
    }

    /// <summary>
    /// Referral type: cart_impegnative.tipo_operaz TER, ACC or RIA, which determines the
    /// table of its rows (cart_terap, cart_accert, cart_riabil).
    /// </summary>
    public enum TipoImpegnativa
    {
        Farmaceutica,
        Specialistica,
        Riabilitazione
    }
}
