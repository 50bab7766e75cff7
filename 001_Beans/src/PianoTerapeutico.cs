/*
 * Combines the authorization data inherited from AbstractAutorizzazione with the drug fields
 * IFarmacoBase requires, so a plan can be passed wherever a drug base is expected.
 */
using Beans.Abstract;
using Beans.Interface;

namespace Beans
{
    /// <summary>Therapeutic plan: authorization to prescribe a drug.</summary>
    public class PianoTerapeutico : AbstractAutorizzazione, IFarmacoBase
    {
        public string CodiceMinsan { get; set; }
        public string Nome { get; set; }
        public string Prezzo { get; set; }
        public ATCcode ATC { get; set; }
        public PrincipioAttivo Principio_Attivo { get; set; }
    }
}
