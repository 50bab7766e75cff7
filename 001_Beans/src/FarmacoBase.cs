using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Drug of the drug list with the essential data only. Principio_Attivo is created by the
    /// constructor because the drug list reader fills its fields directly; ATC stays null
    /// until assigned.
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
