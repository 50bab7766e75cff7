using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Clinical record attachment (cart_immagini): document, image or text linked to the patient and,
    /// through Riferimento (table name) and Annotazione, to the clinical item it
    /// belongs to. A long file is split into several pages with the same Id.
    /// </summary>
    public class Allegato
    {
        public string Id { get; set; }
        public string IdEsterno { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public TipoAllegato? Tipo { get; set; }
        public string Titolo { get; set; }
        public string NomeFile { get; set; }
        public string Riferimento { get; set; }
        public string Annotazione { get; set; }
        /// <summary>Page number (column numero), from 0.</summary>
        public int Pagina { get; set; }
        /// <summary>Content, as encoded text.</summary>
        public string Testo { get; set; }
        /// <summary>Relevant date of the document.</summary>
        public DateTime? Data { get; set; }
        public DateTime? DataInserimento { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
