namespace Beans
{
    /// <summary>
    /// Rilevazione dell'altezza (vedi Rilevazione).
    /// </summary>
    public class Altezza : Rilevazione
    {
    }
}
