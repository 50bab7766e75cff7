namespace Beans
{
    /// <summary>
    /// Patient's intolerance (cart_intoll), also kept as a problem. CodiceTipo tells where
    /// the code comes from (prescription, problem...) and is set at creation.
    /// </summary>
    public class Intolleranza : Problema
    {
        public Intolleranza(TipoCodice tipoCodice)
        {
            CodiceTipo = tipoCodice;
        }

        public TipoCodice CodiceTipo { get; set; }

        /// <summary>Intolerance code (in_codifa), ATC and active ingredient (in_attivo).</summary>
        public string Codice { get; set; }
        public string CodiceAtc { get; set; }
        public string CodicePa { get; set; }
        public string Reazione { get; set; }
        public bool Rilevante { get; set; } = true;
    }
}
