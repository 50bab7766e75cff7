using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Patient with full personal data: adds the holder doctor, profile (cart_profilo),
    /// privacy, health card and external identifiers (cart_virtual) to the basic data.
    /// </summary>
    public interface IPaziente : IPazienteBase
    {
        /// <summary>Holder doctor (pa_medi); CFTitolare and CodiceRegionaleTitolare come from users.</summary>
        IIdMw IDTitolare { get; set; }
        string CFTitolare { get; set; }
        string CodiceRegionaleTitolare { get; set; }

        Famiglia FamigliaPaziente { get; set; }
        IPazienteBase Referente { get; set; }

        string Avvertenza { get; set; }
        string Flash { get; set; }
        string ServizioMilitare { get; set; }
        string NotaPrivacy { get; set; }
        LivelloPrivacy LivelloPrivacy { get; set; }
        PrivacySole? LivelloPrivacySole { get; set; }
        TipoAssistito? DettaglioConvenzione { get; set; }

        string StoriaClinica { get; set; }
        string GruppoSanguigno { get; set; }
        string Rh { get; set; }
        string Etnicita { get; set; }
        string NoteEmergenza { get; set; }
        string OrganiMancanti { get; set; }
        bool IsDonatore { get; set; }
        bool IsDonatoreOrgani { get; set; }
        EsamiFemminili EsamiDonna { get; set; }
        CauseMenopausa? CauseMenopausa { get; set; }

        /// <summary>Implants by position (1, 2, 3), like the columns nl_impianto1..3.</summary>
        Dictionary<int, string> Impianti { get; set; }

        string CodiceTesseraSanitaria { get; set; }
        string IdentificativoPersonaleTessera { get; set; }
        string IdentificativoIstituzioneTessera { get; set; }
        string CodiceNazioneTessera { get; set; }
        DateTime? ScadenzaTesseraSantiaria { get; set; }

        /// <summary>External identifiers by key (virtual_sub_id of cart_virtual).</summary>
        Dictionary<string, string> IdentificativoEsterno { get; set; }
    }
}
