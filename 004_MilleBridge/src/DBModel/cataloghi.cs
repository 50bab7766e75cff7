using System;

namespace MilleBridge.DBModel
{
    /// <summary>
    /// Bean di comodo per la raccolta di informazioni aggiuntive per la generazione del Manifesto
    /// </summary>
    [Obsolete]
    public class cataloghi
    {
        /// <summary>
        /// Region code and the two version strings collected for building the manifest.
        /// </summary>
        public string codice_regione { get; set; }
        public string versione { get; set; }
        public string versione_setup { get; set; }
    }
}
