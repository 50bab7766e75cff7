using Beans.Abstract;

namespace Beans
{
    /// <summary>Concession of an incentive service (PPIP) to the patient.</summary>
    public class Concessione : AbstractAutorizzazione
    {
        public PrestIncentBase Ppip { get; set; }
    }
}
