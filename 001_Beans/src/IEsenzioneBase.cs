namespace Beans
{
    /// <summary>Voce dell'anagrafica delle esenzioni (mot_ese).</summary>
    public interface IEsenzioneBase
    {
        string Codice { get; set; }
        string Nome { get; set; }
        string Numero { get; set; }
        string Sigla { get; set; }
    }
}
