namespace Beans
{
    /// <summary>
    /// Categoria di rischio di una vaccinazione: codice Millewin, codice per l'esportazione verso
    /// l'anagrafe vaccinale, descrizione e tipo (primaria, secondaria, sicurezza, singola).
    /// </summary>
    public class CATEGORIA_RISCHIO
    {
        public TipoCategoriaRischio TipoCategoriaRischio { get; set; }
        public string CodiceMillewin { get; set; }
        public string CodiceEsportazione { get; set; }
        public string DescrizioneCategoriaDiRischio { get; set; }
    }
}
