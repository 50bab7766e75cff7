namespace Beans
{
    /// <summary>
    /// Height measurement (see Rilevazione).
    /// </summary>
    public class Altezza : Rilevazione
    {
    }
}
