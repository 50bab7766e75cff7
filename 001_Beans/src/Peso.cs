namespace Beans
{
    /// <summary>
    /// Rilevazione del peso (vedi Rilevazione).
    /// </summary>
    public class Peso : Rilevazione
    {
    }
}
