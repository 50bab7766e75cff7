using System;
using Npgsql;

namespace BackEnd.Tests
{
    /// <summary>The test database that .ci/run creates; BACKEND_TEST_DB overrides the connection string.</summary>
    public static class Db
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("BACKEND_TEST_DB") ?? "Host=127.0.0.1;Port=5432;Database=backend_test;Username=backend;Password=backend";

        public static NpgsqlConnection Open()
        {
            var c = new NpgsqlConnection(ConnectionString);
            c.Open();
            return c;
        }
    }
}
