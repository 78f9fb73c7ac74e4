/*
 * Builds SQLite connections to one database file. It creates the file's folder up front and turns
 * on foreign-key enforcement for each connection it opens.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace ElteDor.Core.Data
{
    public class SqliteConnectionFactory
    {
        private readonly string _connectionString;

        public string DatabasePath { get; }

        public SqliteConnectionFactory(string databasePath)
        {
            DatabasePath = databasePath;
            string directory = Path.GetDirectoryName(databasePath);
            // A bare file name has no directory part, so creation is skipped. CreateDirectory also
            // makes any missing parent folders.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = databasePath,
                ForeignKeys = true,
            }.ConnectionString;
        }

        public static string GetDefaultDatabasePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "QLKD", "qlkd.db");
        }

        public SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            using (var pragmaCommand = connection.CreateCommand())
            {
                pragmaCommand.CommandText = "PRAGMA foreign_keys = ON;";
                pragmaCommand.ExecuteNonQuery();
            }

            return connection;
        }
    }
}
