namespace Beans
{
    /// <summary>
    /// Problema che registra un trapianto, una protesi o un impianto (codici ICD-9 V42, V43,
    /// V45.0, V45.2-4, V45.8).
    /// </summary>
    public class Protesi : Problema
    {
    }
}
