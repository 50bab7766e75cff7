namespace Beans
{
    /// <summary>Codice ATC con la sua descrizione.</summary>
    public class ATCcode
    {
        public string CodiceAtc { get; set; }
        public string Descrizione { get; set; }
    }
}
