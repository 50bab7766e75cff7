namespace Beans
{
    /// <summary>
    /// Body mass index (see Rilevazione).
    /// </summary>
    public class BMI : Rilevazione
    {
    }
}
