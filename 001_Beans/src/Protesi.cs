namespace Beans
{
    /// <summary>
    /// Problem recording a transplant, a prosthesis or an implant (ICD-9 codes V42, V43,
    /// V45.0, V45.2-4, V45.8).
    /// </summary>
    public class Protesi : Problema
    {
    }
}
