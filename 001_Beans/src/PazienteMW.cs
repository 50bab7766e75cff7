using System.Collections.Generic;
using Beans.Schede;

namespace Beans
{
    /// <summary>
    /// The whole patient as Millewin exchanges it: personal data plus all the clinical sections, one
    /// list per clinical record table. PazienteMwAdapter fills each list; a null list is a
    /// section not loaded and is skipped on save.
    /// </summary>
    public class PazienteMW : Paziente
    {
        /// <summary>Doctor in charge of the patient; used when IDTitolare is missing.</summary>
        public User Medico { get; set; }

        /// <summary>External code of the patient (pazienti.external_code).</summary>
        public string IdEsterno { get; set; }

        public List<Problema> Problemi { get; set; }
        public List<Esenzione> Esenzioni { get; set; }
        public List<Accertamento> Accertamenti { get; set; }
        public List<MisurePressione> Pressioni { get; set; }
        public List<Altezza> RilevazioniAltezza { get; set; }
        public List<Peso> RilevazioniPeso { get; set; }
        public List<BMI> RilevazioniBMI { get; set; }
        public List<Glicemia> RilevazioniGlicemia { get; set; }
        public List<PPIP> PrestazioniIncentivanti { get; set; }
        public List<Terapia> Terapie { get; set; }
        public List<Vaccino> Vaccini { get; set; }
        public List<Visita> Visite { get; set; }
        public List<SOVP> Descrizioni { get; set; }
        public List<Certificato> Certificati { get; set; }
        public List<Richiesta> Richieste { get; set; }
        public List<Impegnativa> Impegnative { get; set; }
        public List<Allegato> Allegati { get; set; }
        public List<Intolleranza> Intolleranze { get; set; }
        public List<Allergia> Allergie { get; set; }
        public List<Consiglio> Consigli { get; set; }
        public List<PianoTerapeutico> PianiTerapeutici { get; set; }
        public List<Registro> Registri { get; set; }
        public List<Concessione> Concessioni { get; set; }
        public List<SchedaGerontologica> SchedeGerontologicheCampania { get; set; }
    }
}
