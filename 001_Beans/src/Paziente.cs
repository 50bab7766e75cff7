/*
 * Extends the basic patient data with holder, family, privacy, clinical, health card and
 * external-identifier fields, all as plain auto-properties. Unlike Impegnativa there is no change
 * tracking, so nothing records which of them a caller altered.
 */
using System;
using System.Collections.Generic;
using Beans.Beans;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Patient with full personal data (pazienti, nos_002, cart_profilo, cart_virtual).
    /// The collections (Impianti, IdentificativoEsterno) stay null until there is a value.
    /// </summary>
    public class Paziente : PazienteBase, IPaziente
    {
        public IIdMw IDTitolare { get; set; }
        public string CFTitolare { get; set; }
        public string CodiceRegionaleTitolare { get; set; }

        public Famiglia FamigliaPaziente { get; set; }
        public IPazienteBase Referente { get; set; }

        public string Avvertenza { get; set; }
        public string Flash { get; set; }
        public string ServizioMilitare { get; set; }
        public string NotaPrivacy { get; set; }
        /// <summary>
        /// Non-nullable enum: when never assigned it holds the enum's zero value, and it cannot
        /// express "unknown" the way LivelloPrivacySole can with null.
        /// </summary>
        public LivelloPrivacy LivelloPrivacy { get; set; }
        public PrivacySole? LivelloPrivacySole { get; set; }
        public TipoAssistito? DettaglioConvenzione { get; set; }

        public string StoriaClinica { get; set; }
        public string GruppoSanguigno { get; set; }
        public string Rh { get; set; }
        public string Etnicita { get; set; }
        public string NoteEmergenza { get; set; }
        public string OrganiMancanti { get; set; }
        /// <summary>
        /// Plain bools default to false, so a patient with no data reads as not a donor.
        /// </summary>
        public bool IsDonatore { get; set; }
        public bool IsDonatoreOrgani { get; set; }
        public EsamiFemminili EsamiDonna { get; set; }
        public CauseMenopausa? CauseMenopausa { get; set; }
        /// <summary>
        /// Keyed by int; calling Add with a duplicate key throws, while the indexer overwrites the
        /// existing entry.
        /// </summary>
        public Dictionary<int, string> Impianti { get; set; }

        public string CodiceTesseraSanitaria { get; set; }
        public string IdentificativoPersonaleTessera { get; set; }
        public string IdentificativoIstituzioneTessera { get; set; }
        public string CodiceNazioneTessera { get; set; }
        public DateTime? ScadenzaTesseraSantiaria { get; set; }

        public Dictionary<string, string> IdentificativoEsterno { get; set; }
    }
}
