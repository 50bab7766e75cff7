using System;

namespace Beans
{
    /// <summary>Regola di prescrivibilità di un farmaco.</summary>
    public class Prescrivibilita
    {
        public string Id { get; set; }
        public string Descrizione { get; set; }
        public string Dettaglio { get; set; }
        public bool Attivo { get; set; }
        public string Fotocopie { get; set; }
        /// <summary>Massimo di pezzi per ricetta; 0 quando non indicato.</summary>
        public int MaxPezzi { get; set; }
        public bool Multiprescrivibile { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
