using System;

namespace Beans
{
    /// <summary>Prescribability rule of a drug.</summary>
    public class Prescrivibilita
    {
        public string Id { get; set; }
        public string Descrizione { get; set; }
        public string Dettaglio { get; set; }
        public bool Attivo { get; set; }
        public string Fotocopie { get; set; }
        /// <summary>Maximum pieces per prescription; 0 when not given.</summary>
        public int MaxPezzi { get; set; }
        public bool Multiprescrivibile { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
