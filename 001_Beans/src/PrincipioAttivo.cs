namespace Beans
{
    /// <summary>Principio attivo: codice e descrizione.</summary>
    public class PrincipioAttivo
    {
        public string CodicePrincipioAttivo { get; set; }
        public string Descrizione { get; set; }
    }
}
