namespace Beans
{
    /// <summary>ATC code with its description.</summary>
    public class ATCcode
    {
        public string CodiceAtc { get; set; }
        public string Descrizione { get; set; }
    }
}
