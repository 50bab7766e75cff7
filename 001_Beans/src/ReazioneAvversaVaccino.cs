using System;

namespace Beans
{
    /// <summary>Adverse reaction to a vaccination: the type is set at creation.</summary>
    public class ReazioneAvversaVaccino
    {
        public ReazioneAvversaVaccino(TipoReazioneAvversa tipoReazione)
        {
            TipoReazione = tipoReazione;
        }

        public TipoReazioneAvversa TipoReazione { get; set; }
        public DateTime? DataReazioneAvversa { get; set; }
        public string DescrizioneReazioneAvversa { get; set; }
    }
}
