using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans.Interface;
using Npgsql;
using Utility;
using Xunit;

// Test classes share one database: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The test database that .ci/run creates (backend_test, and backend_test2 for a second side);
    /// BACKEND_TEST_DB and BACKEND_TEST_DB2 name other databases on the same server.
    /// </summary>
    public static class Db
    {
        public static string Name => Environment.GetEnvironmentVariable("BACKEND_TEST_DB") ?? "backend_test";
        public static string Name2 => Environment.GetEnvironmentVariable("BACKEND_TEST_DB2") ?? "backend_test2";
        public static string NameTuning => Environment.GetEnvironmentVariable("BACKEND_TEST_TUNING_DB") ?? "backend_tuning";

        public static string ConnectionString => Params().ConnectionString();

        /// <summary>Connection parameters as the example builds them, provider "Npgsql".</summary>
        public static DBConnectionParams Params(string database = null) => new DBConnectionParams
        {
            HostName = "127.0.0.1",
            PortNumber = 5432,
            DataBaseName = database ?? Name,
            UserName = "backend",
            UserPassword = "backend",
            Provider = "Npgsql",
        };

        public static NpgsqlConnection Open(string database = null)
        {
            var c = new NpgsqlConnection(Params(database).ConnectionString());
            c.Open();
            return c;
        }

        /// <summary>
        /// freenetsrv.ini next to BackEnd.dll, where the code reads the milleps database (the host
        /// program keeps it there): pointed at the test database.
        /// </summary>
        public static void WriteDsn()
        {
            var p = Params();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(MilleBridge.MilleDbStorage).Assembly.Location), "freenetsrv.ini"),
                $"[milleps]\r\nHostName={p.HostName}\r\nDataBaseName={p.DataBaseName}\r\nUserName={p.UserName}\r\nUserPassword={p.UserPassword}\r\nPortNumber={p.PortNumber}\r\n");
        }

        /// <summary>Runs SQL (setup or cleanup) on the test database.</summary>
        public static void Exec(string sql, string database = null)
        {
            using (var c = Open(database))
            using (var cmd = new NpgsqlCommand(sql, c))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Reads one value (as text, or null) from the test database.</summary>
        public static string Scalar(string sql)
        {
            using (var c = Open())
            using (var cmd = new NpgsqlCommand(sql, c))
                return cmd.ExecuteScalar()?.ToString();
        }

        /// <summary>
        /// Saves the items, reads them back for the patient and deletes them as the doctor (rows deleted:
        /// cancellate, one per item unless given), as the example's jobs do; returns what was read.
        /// </summary>
        public static List<T> Ciclo<T>(List<T> voci, Func<List<T>, bool> store, Func<IEnumerable<T>> leggi, Func<List<T>, IIdMw, bool, int> cancella, IIdMw medico, int? cancellate = null)
        {
            Assert.True(store(voci));
            var letti = leggi().ToList();
            Assert.Equal(voci.Count, letti.Count);
            Assert.Equal(cancellate ?? voci.Count, cancella(voci, medico, true));
            Assert.Empty(leggi());
            Assert.Equal(0, cancella(voci, medico, false));
            return letti;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BackEnd.Tests
{
    internal static class Init
    {
        /// <summary>
        /// Reads the providers of App.config before anything else reads configuration: under Mono, when System.Net's
        /// configuration is read first (ServicePointManager in SSOAccountManager), DbProviderFactories no longer finds Npgsql.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Providers() => System.Data.Common.DbProviderFactories.GetFactoryClasses();
    }
}
