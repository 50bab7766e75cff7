namespace Beans
{
    /// <summary>Entry of the problem catalogue (cprobl): ICD-9 code, subcode, description, level.</summary>
    public class ProblemaBase
    {
        public string Id { get; set; }
        public string Icd9 { get; set; }
        public string Icd9_sub { get; set; }
        public string Descrizione { get; set; }
        public string Livello { get; set; }
    }
}
