using System;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Allegato di cartella (cart_immagini): documento, immagine o testo legato al paziente e,
    /// tramite Riferimento (nome della tabella) e Annotazione, all'elemento clinico a cui
    /// appartiene. Un file lungo è spezzato in più pagine con lo stesso Id.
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
        /// <summary>Numero della pagina (colonna numero), da 0.</summary>
        public int Pagina { get; set; }
        /// <summary>Contenuto, come testo codificato.</summary>
        public string Testo { get; set; }
        /// <summary>Data significativa del documento.</summary>
        public DateTime? Data { get; set; }
        public DateTime? DataInserimento { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}
