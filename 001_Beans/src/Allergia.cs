namespace Beans
{
    /// <summary>Allergy: an intolerance read from the patient's problems.</summary>
    public class Allergia : Intolleranza
    {
        public Allergia(TipoCodice tipoCodice) : base(tipoCodice)
        {
        }
    }
}
