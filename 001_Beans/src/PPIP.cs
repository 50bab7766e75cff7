using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Service of particular professional commitment performed on a patient (cart_incent).
    /// Esecutore and Stato come from cart_virtual; IdConcessione links the service
    /// to the authorization that grants it.
    /// </summary>
    public class PPIP
    {
        public string Id { get; set; }
        public IIdMw IdPaziente { get; set; }
        public IIdMw IdMedico { get; set; }
        public string IdPrestazioneOvisita { get; set; }
        public string IdConcessione { get; set; }
        public string Descrizione { get; set; }
        public string TipoContatto { get; set; }
        public string Nota { get; set; }
        /// <summary>Price as text; a decimal comma is accepted.</summary>
        public string Prezzo { get; set; }
        public string Esecutore { get; set; }
        public string Stato { get; set; }
        /// <summary>Date and time of execution; DateTime.MinValue until assigned.</summary>
        public DateTime DataEffettuazione { get; set; }
        public DateTime? DataAutorizzazione { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
