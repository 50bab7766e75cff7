using System;

namespace Beans
{
    /// <summary>Reazione avversa a una vaccinazione: il tipo è fissato alla creazione.</summary>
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
