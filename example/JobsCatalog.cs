using System.Data;
using System.Linq;
using Elvetia.SqlFilter.Criterion;
using MilleBridge;
using MilleBridge.Adapter;
using SyncMLContract;

namespace BackEnd.Example
{
    /// <summary>
    /// Incentive services (tab_inc) and loading of the drug list and catalogue from a source database
    /// (same schema) into the pharmabook_full_upd table of the example database (004, adapter).
    /// </summary>
    static class JobsCatalog
    {
        /// <summary>incentivi ID|NOME: the incentive service by rowid, otherwise those whose name contains the text (PrestIncentAdapter).</summary>
        [Job("incentivi")]
        static int Incentivi(string[] args)
        {
            var a = new PrestIncentAdapter(Program.Connection());
            return JobsPatient.Stampa(a.GetPrestazioneIncentivanteByID(args[0]) ?? (object)a.GetPrestazioneIncentivanteByName(args[0], false));
        }

        /// <summary>
        /// prontuario DB_ORIGINE TABELLA REGIONE VERSIONE [svuota]: reads the table from the source database and loads it
        /// (ProntuarioAdapter.PopulateProntuario: rows into TABELLA_upd if incremental, compressed stream into pharmabook_full_upd).
        /// </summary>
        [Job("prontuario")]
        static int Prontuario(string[] args)
        {
            var origine = new MilleDbStorage(Program.Connection(args[0]));
            using (var c = origine.ProviderFactory.CreateConnection())
            {
                c.ConnectionString = origine.ConnectionString;
                c.Open();
                using (var rd = origine.readerFromWhere(c, args[1], null))
                    new ProntuarioAdapter(Program.Connection()).PopulateProntuario(rd, args[1], args[2], args.Length > 4, args[3]);
            }
            return Flussi(args[1]);
        }

        /// <summary>catalogo DB_ORIGINE TABELLA REGIONE: copies the region's catalogue stream from the source database (CatalogoAdapter.PopulateCatalogo).</summary>
        [Job("catalogo")]
        static int Catalogo(string[] args)
        {
            var r = new MilleDbStorage(Program.Connection(args[0])).LoadPharmaBookFull(Restrictions.And(Restrictions.Eq("nome_tabella", DbType.String, args[1]), Restrictions.Eq("codice_regione", DbType.String, args[2])));
            if (r == null)
                return JobsPatient.Stampa(null);
            new CatalogoAdapter(Program.Connection()).PopulateCatalogo(r.nome_tabella, r.stream_base_64, r.codice_regione, r.versione_setup, r.data_upd);
            return Flussi(args[1]);
        }

        /// <summary>Prints the table's streams in pharmabook_full_upd, decompressed (one JSON row per record).</summary>
        static int Flussi(string tabella) =>
            JobsPatient.Stampa(new MilleDbStorage(Program.Connection()).LoadPharmaBookFullList(Restrictions.Eq("nome_tabella", DbType.String, tabella))
                .Select(r => new { r.nome_tabella, r.codice_regione, r.versione_setup, r.data_upd, righe = r.stream_base_64.UncompressedString().Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries) }).ToList());
    }
}
