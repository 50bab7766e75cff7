namespace Beans
{
    /// <summary>
    /// Exemption as a registry entry or as one applied to a prescription: code
    /// (cod_ese), description (motese), number/decree and abbreviation.
    /// </summary>
    public class EsenzioneBase : IEsenzioneBase
    {
        public string Codice { get; set; }
        public string Nome { get; set; }
        public string Numero { get; set; }
        public string Sigla { get; set; }
    }
}
