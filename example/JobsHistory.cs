using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Beans;
using Beans.Schede;
using MilleBridge;
using MilleBridge.Adapter;

namespace BackEnd.Example
{
    /// <summary>
    /// Storia clinica (004, adapter): ogni job salva le voci del file JSON, le rilegge per paziente, le stampa
    /// e le cancella, come i job della cartella clinica in JobsPatient.
    /// </summary>
    static class JobsHistory
    {
        /// <summary>descrizioni FILE.json: descrizioni SOVP del diario clinico (DescrizioniAdpater).</summary>
        [Job("descrizioni")]
        static int Descrizioni(string[] args)
        {
            var a = new DescrizioniAdpater(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<SOVP>>(args[0]), l => a.Store(l, true), p => a.GetDescrizioniByPatient(p, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>intolleranze FILE.json: intolleranze (IntolleranzeAdapter, CodiceTipo PROBLEMA: tabella cart_intoll).</summary>
        [Job("intolleranze")]
        static int Intolleranze(string[] args)
        {
            var a = new IntolleranzeAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Intolleranza>>(args[0]), l => a.Store(l, true), p => a.GetIntolleranzeByPatient(p, null, false, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>allergie FILE.json: allergie, problemi con codice ICD9 995.3*, 955.9*, V14* (AllergiaAdapter).</summary>
        [Job("allergie")]
        static int Allergie(string[] args)
        {
            var a = new AllergiaAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Allergia>>(args[0]), l => a.Store(l, true), p => a.GetAllergieByPatient(p, null, false, true), (l, u) => a.Delete(l, u, false), t => new IdMwPatient(t.IdPaziente));
        }

        /// <summary>ppip FILE.json: prestazioni di particolare impegno professionale, con stato ed esecutore (PpipPrescrAdapter).</summary>
        [Job("ppip")]
        static int Ppip(string[] args)
        {
            var a = new PpipPrescrAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<PPIP>>(args[0]), l => a.Insert(l, true), p => a.GetPpipByPatient(p, null, null, null, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPaziente);
        }

        /// <summary>riabilitazione FILE.json: richieste di riabilitazione (RiabilitazioneAdapter).</summary>
        [Job("riabilitazione")]
        static int Riabilitazione(string[] args)
        {
            var a = new RiabilitazioneAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Richiesta>>(args[0]), l => a.Store(l, true), p => a.GetRiabilitazioniByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>scheda-geriatrica FILE.json: schede gerontologiche (SchedaGerontologicaAdapter).</summary>
        [Job("scheda-geriatrica")]
        static int SchedaGeriatrica(string[] args)
        {
            var a = new SchedaGerontologicaAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<SchedaGerontologica>>(args[0]), l => a.Store(l, true), p => a.GetSchedaGerontologicaByPatient(new IdMwPatient(p), null, null), (l, u) => a.Delete(l, u, false), t => t.CodicePaziente);
        }

        /// <summary>famiglia FILE.json MEDICO: salva le famiglie del file (FamigliaAdapter.GetDbModel, MilleDbStorage.SaveMillewinBeans),
        /// le rilegge per codice famiglia e le cancella (MilleDbStorage.DeleteFamiglia).</summary>
        [Job("famiglia")]
        static int Famiglia(string[] args)
        {
            var a = new FamigliaAdapter(Program.Connection());
            var storage = new MilleDbStorage(Program.Connection());
            var famiglie = JobsPatient.Leggi<List<Famiglia>>(args[0]);
            var diz = new Dictionary<Type, IList>();
            famiglie.ForEach(f => a.GetDbModel(f, new IdMwUser(args[1]), null, diz, false));
            Console.WriteLine("salvate: " + storage.SaveMillewinBeans(diz.Values.Cast<object>().ToList(), DateTime.Now, DateTime.Now, false, true, true));
            JobsPatient.Stampa(famiglie.Select(f => a.GetFamigliaByID(f.Id)).ToList());
            return JobsPatient.Stampa("cancellate: " + famiglie.Sum(f => storage.DeleteFamiglia(f.Id, false)));
        }
    }
}
