namespace Beans
{
    /// <summary>
    /// Esenzione come voce di anagrafica o come esenzione applicata a una prescrizione: codice
    /// (cod_ese), descrizione (motese), numero/decreto e sigla.
    /// </summary>
    public class EsenzioneBase : IEsenzioneBase
    {
        public string Codice { get; set; }
        public string Nome { get; set; }
        public string Numero { get; set; }
        public string Sigla { get; set; }
    }
}
