namespace Beans
{
    /// <summary>
    /// Risk category of a vaccination: Millewin code, code for export to the
    /// vaccination registry, description and type (primary, secondary, safety, single).
    /// </summary>
    public class CATEGORIA_RISCHIO
    {
        public TipoCategoriaRischio TipoCategoriaRischio { get; set; }
        public string CodiceMillewin { get; set; }
        public string CodiceEsportazione { get; set; }
        public string DescrizioneCategoriaDiRischio { get; set; }
    }
}
