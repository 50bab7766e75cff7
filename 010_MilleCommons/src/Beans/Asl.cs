namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Local health authority: code (three digits for the patient's assisting and home ASL,
    /// the cart_impegnative.sigla_pr_asl abbreviation for referrals), province, region
    /// and district.
    /// </summary>
    public class Asl
    {
        public string Codice { get; set; }
        public string Provincia { get; set; }
        public string CodiceRegione { get; set; }
        public string Distretto { get; set; }
    }
}
