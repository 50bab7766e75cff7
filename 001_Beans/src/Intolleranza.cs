namespace Beans
{
    /// <summary>
    /// Intolleranza del paziente (cart_intoll), tenuta anche come problema. CodiceTipo dice da
    /// dove viene il codice (prescrizione, problema...) ed è fissato alla creazione.
    /// </summary>
    public class Intolleranza : Problema
    {
        public Intolleranza(TipoCodice tipoCodice)
        {
            CodiceTipo = tipoCodice;
        }

        public TipoCodice CodiceTipo { get; set; }

        /// <summary>Codice dell'intolleranza (in_codifa), ATC e principio attivo (in_attivo).</summary>
        public string Codice { get; set; }
        public string CodiceAtc { get; set; }
        public string CodicePa { get; set; }
        public string Reazione { get; set; }
        public bool Rilevante { get; set; } = true;
    }
}
