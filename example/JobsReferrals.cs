using System.Collections.Generic;
using Beans;
using MilleBridge.Adapter;
using static BackEnd.Example.JobsPatient;

namespace BackEnd.Example
{
    /// <summary>
    /// Impegnative, allegati, certificati, concessioni, piani terapeutici, registri e consigli (004, adapter):
    /// ogni job salva le voci del file JSON, le rilegge per paziente, le stampa e le cancella (JobsPatient.Voci).
    /// </summary>
    static class JobsReferrals
    {
        /// <summary>impegnative FILE.json: impegnative con le loro righe (ImpegnativaAdapter); nel file "registra": true
        /// (argomento del costruttore) fa contare i campi come modifiche, così vengono salvati. Delete cancella solo le
        /// testate, le righe restano: si salva inserendo o aggiornando (forceInsert false), così il job si può ripetere.</summary>
        [Job("impegnative")]
        static int Impegnative(string[] args)
        {
            var a = new ImpegnativaAdapter(Program.Connection());
            return Voci(Leggi<List<Impegnativa>>(args[0]), l => a.Store(l, false), p => a.GetImpegnativeByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>allegati FILE.json: allegati, lettere e documenti (AllegatiAdapter).</summary>
        [Job("allegati")]
        static int Allegati(string[] args)
        {
            var a = new AllegatiAdapter(Program.Connection());
            return Voci(Leggi<List<Allegato>>(args[0]), l => a.Store(l, true), p => a.GetAllegatiByPatient(p, null, null), (l, u) => a.Delete(l, null, false), t => t.IdPazienteMw);
        }

        /// <summary>certificati FILE.json: certificati (CertificatoAdapter).</summary>
        [Job("certificati")]
        static int Certificati(string[] args)
        {
            var a = new CertificatoAdapter(Program.Connection());
            return Voci(Leggi<List<Certificato>>(args[0]), l => a.Store(l, true), p => a.GetCertificatiByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>concessioni FILE.json: concessioni di prestazioni incentivanti (ConcessioniAdapter).</summary>
        [Job("concessioni")]
        static int Concessioni(string[] args)
        {
            var a = new ConcessioniAdapter(Program.Connection());
            return Voci(Leggi<List<Concessione>>(args[0]), l => a.Store(l, true), p => a.GetConcessioniByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>piani-terapeutici FILE.json: piani terapeutici e le loro scadenze (PianiTerapeuticiAdapter).</summary>
        [Job("piani-terapeutici")]
        static int PianiTerapeutici(string[] args)
        {
            var a = new PianiTerapeuticiAdapter(Program.Connection());
            return Voci(Leggi<List<PianoTerapeutico>>(args[0]), l => a.Store(l, true), p => a.GetPianiByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>registri FILE.json: registri ASL (RegistriAdapter).</summary>
        [Job("registri")]
        static int Registri(string[] args)
        {
            var a = new RegistriAdapter(Program.Connection());
            return Voci(Leggi<List<Registro>>(args[0]), l => a.Store(l, true), p => a.GetRegistriByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>consigli FILE.json: consigli al paziente (ConsigliPrescrAdapter).</summary>
        [Job("consigli")]
        static int Consigli(string[] args)
        {
            var a = new ConsigliPrescrAdapter(Program.Connection());
            return Voci(Leggi<List<Consiglio>>(args[0]), l => a.Store(l, true), p => a.GetConsigliByPatient(p, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }
    }
}
