using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Riga della tabella figure: il ruolo (fi_funz) di un utente (ut_code) presso un medico
    /// (fi_medi), con le stampanti per i tre tipi di ricetta. TipoUtente parte da Undefined.
    /// </summary>
    public class Figura
    {
        public IdMwUser CodiceMedico { get; set; }
        public IdMwUser CodiceUtente { get; set; }
        public TipoUtente TipoUtente { get; set; }
        public DateTime? DataUpd { get; set; }
        public DateTime? TimeLast { get; set; }
        public string PrnRed { get; set; }
        public string PrnWhite { get; set; }
        public string PrnProm { get; set; }
    }
}
