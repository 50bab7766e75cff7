namespace Beans
{
    /// <summary>
    /// Campi aggiuntivi di una impegnativa impaccati in un solo testo tra marcatori
    /// (vedi ImpegnativaUtils).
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
    /// Tipo di impegnativa: cart_impegnative.tipo_operaz TER, ACC o RIA, da cui dipende la
    /// tabella delle righe (cart_terap, cart_accert, cart_riabil).
    /// </summary>
    public enum TipoImpegnativa
    {
        Farmaceutica,
        Specialistica,
        Riabilitazione
    }
}
