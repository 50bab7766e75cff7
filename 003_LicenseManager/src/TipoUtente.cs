namespace LicenseManager
{
    /// <summary>
    /// Values are fixed numbers, so they are kept explicit; renumbering would change what stored or
    /// serialized values mean.
    /// </summary>
    public enum TipoUtente
    {
        /// <summary>
        /// Administrator is zero, the enum's default value.
        /// </summary>
        Amministratore = 0,
        /// <summary>
        /// L'utenza dell'intestatario del contratto
        /// </summary>
        Titolare = 1,
        /// <summary>
        /// Soggetti delegati alla modifica/gestione del contratto dal titolare. (ad es. Responcabili tecnicie etc)
        /// </summary>
        Sostituto = 2,
        Collaboratore = 3,
    }
}
