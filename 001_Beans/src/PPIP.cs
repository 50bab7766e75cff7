using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Prestazione di particolare impegno professionale eseguita su un paziente (cart_incent).
    /// Esecutore e Stato vengono da cart_virtual; IdConcessione lega la prestazione
    /// all'autorizzazione che la concede.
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
        /// <summary>Prezzo come testo; la virgola decimale è accettata.</summary>
        public string Prezzo { get; set; }
        public string Esecutore { get; set; }
        public string Stato { get; set; }
        /// <summary>Data e ora di esecuzione; DateTime.MinValue finché non assegnata.</summary>
        public DateTime DataEffettuazione { get; set; }
        public DateTime? DataAutorizzazione { get; set; }
        public DateTime DataAggiornamento { get; set; }
    }
}
