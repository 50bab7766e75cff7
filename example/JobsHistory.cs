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
    /// Clinical history (004, adapter): each job saves the JSON file's entries, reads them back by patient, prints them
    /// and deletes them, like the clinical record jobs in JobsPatient.
    /// </summary>
    static class JobsHistory
    {
        /// <summary>descrizioni FILE.json: SOVP descriptions of the clinical diary (DescrizioniAdpater).</summary>
        [Job("descrizioni")]
        static int Descrizioni(string[] args)
        {
            var a = new DescrizioniAdpater(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<SOVP>>(args[0]), l => a.Store(l, true), p => a.GetDescrizioniByPatient(p, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>intolleranze FILE.json: intolerances (IntolleranzeAdapter, CodiceTipo PROBLEMA: table cart_intoll).</summary>
        [Job("intolleranze")]
        static int Intolleranze(string[] args)
        {
            var a = new IntolleranzeAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Intolleranza>>(args[0]), l => a.Store(l, true), p => a.GetIntolleranzeByPatient(p, null, false, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>allergie FILE.json: allergies, problems with ICD9 code 995.3*, 955.9*, V14* (AllergiaAdapter).</summary>
        [Job("allergie")]
        static int Allergie(string[] args)
        {
            var a = new AllergiaAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Allergia>>(args[0]), l => a.Store(l, true), p => a.GetAllergieByPatient(p, null, false, true), (l, u) => a.Delete(l, u, false), t => new IdMwPatient(t.IdPaziente));
        }

        /// <summary>ppip FILE.json: services of particular professional commitment, with status and performer (PpipPrescrAdapter).</summary>
        [Job("ppip")]
        static int Ppip(string[] args)
        {
            var a = new PpipPrescrAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<PPIP>>(args[0]), l => a.Insert(l, true), p => a.GetPpipByPatient(p, null, null, null, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPaziente);
        }

        /// <summary>riabilitazione FILE.json: rehabilitation requests (RiabilitazioneAdapter).</summary>
        [Job("riabilitazione")]
        static int Riabilitazione(string[] args)
        {
            var a = new RiabilitazioneAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<Richiesta>>(args[0]), l => a.Store(l, true), p => a.GetRiabilitazioniByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>scheda-geriatrica FILE.json: gerontological sheets (SchedaGerontologicaAdapter).</summary>
        [Job("scheda-geriatrica")]
        static int SchedaGeriatrica(string[] args)
        {
            var a = new SchedaGerontologicaAdapter(Program.Connection());
            return JobsPatient.Voci(JobsPatient.Leggi<List<SchedaGerontologica>>(args[0]), l => a.Store(l, true), p => a.GetSchedaGerontologicaByPatient(new IdMwPatient(p), null, null), (l, u) => a.Delete(l, u, false), t => t.CodicePaziente);
        }

        /// <summary>famiglia FILE.json MEDICO: saves the file's families (FamigliaAdapter.GetDbModel, MilleDbStorage.SaveMillewinBeans),
        /// reads them back by family code and deletes them (MilleDbStorage.DeleteFamiglia).</summary>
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
