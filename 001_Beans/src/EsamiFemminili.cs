namespace Beans
{
    /// <summary>
    /// Gynaecological profile data (cart_profilo). Ages are text, as the profile reads them;
    /// the writer converts them to numbers and skips non-numeric ones.
    /// </summary>
    public class EsamiFemminili
    {
        public string EtaMenarca { get; set; }
        public string EtaMenopausa { get; set; }
        public int NumeroGravidanze { get; set; }
        public int NumeroAborti { get; set; }
        public int NumeroInterruzioniVolontarieGravidanza { get; set; }
    }
}
