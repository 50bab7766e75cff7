namespace Beans
{
    /// <summary>
    /// Weight measurement (see Rilevazione).
    /// </summary>
    public class Peso : Rilevazione
    {
    }
}
