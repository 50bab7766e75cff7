namespace Beans
{
    /// <summary>
    /// Blood glucose measurement: a clinical record test where Codificato holds the time slot
    /// of the measurement ("1".."6", see MisureAdapter).
    /// </summary>
    public class Glicemia : Accertamento
    {
    }
}
