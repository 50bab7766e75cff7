namespace Beans
{
    /// <summary>
    /// Dati ginecologici del profilo (cart_profilo). Le età sono testo, come le legge il profilo;
    /// chi scrive le converte in numero e salta quelle non numeriche.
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
