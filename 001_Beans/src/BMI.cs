namespace Beans
{
    /// <summary>
    /// Indice di massa corporea (vedi Rilevazione).
    /// </summary>
    public class BMI : Rilevazione
    {
    }
}
