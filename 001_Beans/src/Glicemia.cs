namespace Beans
{
    /// <summary>
    /// Rilevazione di glicemia: un accertamento di cartella in cui Codificato porta la fascia
    /// oraria della misura ("1".."6", vedi MisureAdapter).
    /// </summary>
    public class Glicemia : Accertamento
    {
    }
}
