using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Farmaco del prontuario con i soli dati essenziali. Principio_Attivo è creato dal
    /// costruttore perché chi legge il prontuario ne riempie i campi direttamente; ATC resta null
    /// finché non assegnato.
    /// </summary>
    public class FarmacoBase : IFarmacoBase
    {
        public FarmacoBase()
        {
            Principio_Attivo = new PrincipioAttivo();
        }

        public string CodiceMinsan { get; set; }
        public string Nome { get; set; }
        public string Prezzo { get; set; }
        public ATCcode ATC { get; set; }
        public PrincipioAttivo Principio_Attivo { get; set; }
    }
}
