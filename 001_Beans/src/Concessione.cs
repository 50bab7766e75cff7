using Beans.Abstract;

namespace Beans
{
    /// <summary>Concessione di una prestazione incentivante (PPIP) al paziente.</summary>
    public class Concessione : AbstractAutorizzazione
    {
        public PrestIncentBase Ppip { get; set; }
    }
}
