using System;
using System.Data.SQLite;
using System.IO;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Migrations;
using ElteDor.Core.Services;
using Xunit;

// ActivityLog is static: test classes sharing it must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteDor.Tests
{
    /// <summary>
    /// A temporary database file, upgraded as AppServices.Initialize does before it builds the
    /// repositories and services.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"eltedor_test_{Guid.NewGuid():N}.db");

        public SqliteConnectionFactory Factory { get; }

        public TestDatabase(bool upgrade = true)
        {
            Factory = new SqliteConnectionFactory(Path);
            if (upgrade)
            {
                Upgrade();
            }
        }

        public void Upgrade()
        {
            using (var connection = Factory.OpenConnection())
            {
                SchemaMigrator.MaybeUpgrade(connection);
            }
            ActivityLog.Initialize(Factory);
        }

        public void Execute(string sql)
        {
            using (var connection = Factory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            try { File.Delete(Path); } catch (IOException) { }
        }
    }
}
