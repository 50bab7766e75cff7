namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Azienda sanitaria locale: codice (tre cifre per l'ASL di assistenza e di appartenenza del
    /// paziente, la sigla cart_impegnative.sigla_pr_asl per le impegnative), provincia, regione
    /// e distretto.
    /// </summary>
    public class Asl
    {
        public string Codice { get; set; }
        public string Provincia { get; set; }
        public string CodiceRegione { get; set; }
        public string Distretto { get; set; }
    }
}
