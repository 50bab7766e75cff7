using Beans.Abstract;
using Beans.Interface;

namespace Beans
{
    /// <summary>Piano terapeutico: autorizzazione alla prescrizione di un farmaco.</summary>
    public class PianoTerapeutico : AbstractAutorizzazione, IFarmacoBase
    {
        public string CodiceMinsan { get; set; }
        public string Nome { get; set; }
        public string Prezzo { get; set; }
        public ATCcode ATC { get; set; }
        public PrincipioAttivo Principio_Attivo { get; set; }
    }
}
