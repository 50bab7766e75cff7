namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Riferimenti condivisi impostati dal programma ospite all'avvio.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Istanza dell'ospite; null finché l'ospite non la imposta.
        /// </summary>
        public static IMillewin Millewin { get; set; }
    }
}
