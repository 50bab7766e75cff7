/*
 * Runs the incentive-service and catalogue adapters against two databases: the test database and
 * the source database Db.Name2. Before each test the constructor deletes every row tagged with
 * region or id prefix 'ZT' from both databases and seeds the source database from origine.sql.
 * Dispose deletes the same rows again. The drug-list test reads notes from the source database
 * through a reader and loads them into pharmabook_full_upd. The catalogue test copies an existing
 * pharmabook row across with PopulateCatalogo.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Elvetia.SqlFilter.Criterion;
using MilleBridge;
using MilleBridge.Adapter;
using SyncMLContract;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Incentive services and loading of the drug list and catalogue from the source database (Db.Name2), as the example uses them.</summary>
    public class CatalogTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so clean-then-seed runs before every test.
        /// Pulisci runs first so that rows left by an interrupted run are gone before origine.sql
        /// inserts its rows.
        /// </summary>
        public CatalogTests()
        {
            Pulisci();
            Db.Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "catalog", "origine.sql")), Db.Name2);
        }

        public void Dispose() => Pulisci();

        static void Pulisci()
        {
            // The 'ZT' marker limits every delete to rows the tests create. pharmabook_full_upd is
            // cleared in both databases because the catalogue test reads it from the source and
            // writes it to the target.
            Db.Exec("DELETE FROM tab_inc WHERE rowid LIKE 'ZT%'; DELETE FROM pharmabook_full_upd WHERE codice_regione = 'ZT'");
            Db.Exec("DELETE FROM mn_v_tbl_note_prescrizione WHERE id_nota_prescrizione LIKE 'ZT%'; DELETE FROM pharmabook_full_upd WHERE codice_regione = 'ZT'", Db.Name2);
        }

        /// <summary>
        /// A new criterion is built on each access, matching only the test region's pharmabook
        /// rows.
        /// </summary>
        static ICriterion Regione => Restrictions.Eq("codice_regione", DbType.String, "ZT");

        [Fact]
        public void IncentiveServices()
        {
            Db.Exec("INSERT INTO tab_inc (rowid, tipo, descriz, euro) VALUES ('ZT01', 'P', 'ZTEST SPIROMETRIA', 12.50), ('ZT02', 'P', 'ZTEST ECG', 20)");
            var a = new PrestIncentAdapter(Db.Params());
            var p = a.GetPrestazioneIncentivanteByID("ZT01");
            Assert.Equal("ZTEST SPIROMETRIA", p.Nome);
            Assert.Equal(12.50m, p.Prezzo);
            // With false, the lower-case fragment "ztest" finds both services. The ids are sorted
            // so the comparison does not depend on the order the adapter returns them in.
            Assert.Equal(new[] { "ZT01", "ZT02" }, a.GetPrestazioneIncentivanteByName("ztest", false).Select(x => x.Id).OrderBy(x => x));
            // With true, only the service whose name is exactly "ZTEST ECG" is returned.
            Assert.Equal("ZT02", a.GetPrestazioneIncentivanteByName("ZTEST ECG", true).Single().Id);
            // An unknown id gives null rather than an exception.
            Assert.Null(a.GetPrestazioneIncentivanteByID("ZT99"));
        }

        /// <summary>Reads the notes from the source database and loads them, as the prontuario job does (whole table: compressed stream only).</summary>
        static void Carica(string where)
        {
            // The reader runs on the source connection and is disposed before it. The adapter
            // writes to the test database with setup version "3.1.0", which the drug-list test
            // checks.
            using (var c = Db.Open(Db.Name2))
            using (var rd = new MilleDbStorage(Db.Params(Db.Name2)).readerFromWhere(c, "mn_v_tbl_note_prescrizione", where))
                new ProntuarioAdapter(Db.Params()).PopulateProntuario(rd, "mn_v_tbl_note_prescrizione", "ZT", false, "3.1.0");
        }

        [Fact]
        public void DrugListIsLoadedFromTheSourceDatabase()
        {
            Carica("id_nota_prescrizione LIKE 'ZT%'");
            // This filter is expected to match no notes. The asserts below show that such a load
            // leaves the stream from the first load in place rather than replacing it.
            Carica("id_nota_prescrizione = 'NESSUNA'");
            var r = new MilleDbStorage(Db.Params()).LoadPharmaBookFullList(Regione).Single();
            Assert.Equal(new DateTime(2024, 4, 1), r.data_upd);
            Assert.Equal("3.1.0", r.versione_setup);
            // The decompressed stream holds one JSON record per CRLF-terminated line.
            var righe = r.stream_base_64.UncompressedString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, righe.Length);
            Assert.All(righe, l => Assert.Contains("\"id_operazione\":\"I\"", l));
            // A note whose text spans two lines is escaped as \r\n inside its JSON value. That is
            // why two notes give exactly two lines.
            Assert.Contains(righe, l => l.Contains("PRIMA RIGA\\r\\nSECONDA RIGA"));
        }

        [Fact]
        public void CatalogueIsCopiedFromTheSourceDatabase()
        {
            var o = new MilleDbStorage(Db.Params(Db.Name2)).LoadPharmaBookFull(Restrictions.And(Restrictions.Eq("nome_tabella", DbType.String, "transcod"), Regione));
            var a = new CatalogoAdapter(Db.Params());
            a.PopulateCatalogo(o.nome_tabella, o.stream_base_64, o.codice_regione, o.versione_setup, o.data_upd);
            // Loading the same table again still leaves a single row for the region, as the Single
            // below requires.
            a.PopulateCatalogo(o.nome_tabella, o.stream_base_64, o.codice_regione, o.versione_setup, o.data_upd);   // replaces the first
            // An empty stream with version 9.9.9 is ignored: the stored row keeps version 3.1.0
            // and the copied date.
            a.PopulateCatalogo("transcod", "", "ZT", "9.9.9");
            var r = new MilleDbStorage(Db.Params()).LoadPharmaBookFullList(Regione).Single();
            Assert.Equal("3.1.0", r.versione_setup);
            Assert.Equal(new DateTime(2024, 5, 1), r.data_upd);
            Assert.Contains("\"codice_mw\":\"ZT0002\"", r.stream_base_64.UncompressedString());
        }
    }
}
