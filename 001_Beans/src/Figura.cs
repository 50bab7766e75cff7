using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Row of the figure table: the role (fi_funz) of a user (ut_code) for a doctor
    /// (fi_medi), with the printers for the three prescription types. TipoUtente starts as Undefined.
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
