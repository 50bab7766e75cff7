namespace Beans
{
    /// <summary>Allergia: un'intolleranza letta dai problemi del paziente.</summary>
    public class Allergia : Intolleranza
    {
        public Allergia(TipoCodice tipoCodice) : base(tipoCodice)
        {
        }
    }
}
