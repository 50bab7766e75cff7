namespace Beans
{
    /// <summary>Entry of the exemption registry (mot_ese).</summary>
    public interface IEsenzioneBase
    {
        string Codice { get; set; }
        string Nome { get; set; }
        string Numero { get; set; }
        string Sigla { get; set; }
    }
}
