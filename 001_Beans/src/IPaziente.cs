using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    /// <summary>
    /// Paziente completo di anagrafica: ai dati di base aggiunge medico titolare, profilo
    /// (cart_profilo), privacy, tessera sanitaria e identificativi esterni (cart_virtual).
    /// </summary>
    public interface IPaziente : IPazienteBase
    {
        /// <summary>Medico titolare (pa_medi); CFTitolare e CodiceRegionaleTitolare vengono da users.</summary>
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

        /// <summary>Impianti per posizione (1, 2, 3), come le colonne nl_impianto1..3.</summary>
        Dictionary<int, string> Impianti { get; set; }

        string CodiceTesseraSanitaria { get; set; }
        string IdentificativoPersonaleTessera { get; set; }
        string IdentificativoIstituzioneTessera { get; set; }
        string CodiceNazioneTessera { get; set; }
        DateTime? ScadenzaTesseraSantiaria { get; set; }

        /// <summary>Identificativi esterni per chiave (virtual_sub_id di cart_virtual).</summary>
        Dictionary<string, string> IdentificativoEsterno { get; set; }
    }
}
