namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Comune della tabella comu_diz (vedi ICity).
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
