namespace Beans
{
    /// <summary>Voce del catalogo dei problemi (cprobl): codice ICD-9, sottocodice, descrizione, livello.</summary>
    public class ProblemaBase
    {
        public string Id { get; set; }
        public string Icd9 { get; set; }
        public string Icd9_sub { get; set; }
        public string Descrizione { get; set; }
        public string Livello { get; set; }
    }
}
