using System.Collections.Generic;
using Beans;
using MilleBridge.Adapter;
using static BackEnd.Example.JobsPatient;

namespace BackEnd.Example
{
    /// <summary>
    /// Referrals, attachments, certificates, grants, therapy plans, registers and advice (004, adapter):
    /// each job saves the JSON file's entries, reads them back by patient, prints and deletes them (JobsPatient.Voci).
    /// </summary>
    static class JobsReferrals
    {
        /// <summary>impegnative FILE.json: referrals with their rows (ImpegnativaAdapter); in the file "registra": true
        /// (constructor argument) makes the fields count as changes, so they are saved. Delete deletes only the
        /// headers, the rows stay: saving inserts or updates (forceInsert false), so the job can be repeated.</summary>
        [Job("impegnative")]
        static int Impegnative(string[] args)
        {
            var a = new ImpegnativaAdapter(Program.Connection());
            return Voci(Leggi<List<Impegnativa>>(args[0]), l => a.Store(l, false), p => a.GetImpegnativeByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>allegati FILE.json: attachments, letters and documents (AllegatiAdapter).</summary>
        [Job("allegati")]
        static int Allegati(string[] args)
        {
            var a = new AllegatiAdapter(Program.Connection());
            return Voci(Leggi<List<Allegato>>(args[0]), l => a.Store(l, true), p => a.GetAllegatiByPatient(p, null, null), (l, u) => a.Delete(l, null, false), t => t.IdPazienteMw);
        }

        /// <summary>certificati FILE.json: certificates (CertificatoAdapter).</summary>
        [Job("certificati")]
        static int Certificati(string[] args)
        {
            var a = new CertificatoAdapter(Program.Connection());
            return Voci(Leggi<List<Certificato>>(args[0]), l => a.Store(l, true), p => a.GetCertificatiByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>concessioni FILE.json: grants of incentive services (ConcessioniAdapter).</summary>
        [Job("concessioni")]
        static int Concessioni(string[] args)
        {
            var a = new ConcessioniAdapter(Program.Connection());
            return Voci(Leggi<List<Concessione>>(args[0]), l => a.Store(l, true), p => a.GetConcessioniByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>piani-terapeutici FILE.json: therapy plans and their expiry dates (PianiTerapeuticiAdapter).</summary>
        [Job("piani-terapeutici")]
        static int PianiTerapeutici(string[] args)
        {
            var a = new PianiTerapeuticiAdapter(Program.Connection());
            return Voci(Leggi<List<PianoTerapeutico>>(args[0]), l => a.Store(l, true), p => a.GetPianiByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>registri FILE.json: ASL registers (RegistriAdapter).</summary>
        [Job("registri")]
        static int Registri(string[] args)
        {
            var a = new RegistriAdapter(Program.Connection());
            return Voci(Leggi<List<Registro>>(args[0]), l => a.Store(l, true), p => a.GetRegistriByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>consigli FILE.json: advice to the patient (ConsigliPrescrAdapter).</summary>
        [Job("consigli")]
        static int Consigli(string[] args)
        {
            var a = new ConsigliPrescrAdapter(Program.Connection());
            return Voci(Leggi<List<Consiglio>>(args[0]), l => a.Store(l, true), p => a.GetConsigliByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }
    }
}
