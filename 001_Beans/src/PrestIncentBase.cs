namespace Beans
{
    /// <summary>Entry of the incentive services catalogue (tab_inc).</summary>
    public class PrestIncentBase
    {
        public string Id { get; set; }
        public string Nome { get; set; }
        public string Tipo { get; set; }
        public decimal Prezzo { get; set; }
    }
}
