namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Municipality from the comu_diz table (see ICity).
    /// </summary>
    public class Comune : ICity
    {
        public string Nome { get; set; }
        public string CodiceIstat { get; set; }
        public string CodiceCatastale { get; set; }
        public string Provincia { get; set; }
        public string CodiceRegione { get; set; }
        public string Cap { get; set; }
    }
}
