using System;
using System.Data.SQLite;
using ElteDor.Core.Data.Schema;

namespace ElteDor.Core.Data.Migrations
{
    /// <summary>
    /// Creates the tables a fresh file lacks, then brings a file from an older version up to the
    /// current layout. Keep SchemaVersion in step with BackupService.LatestSchemaVersion.
    /// </summary>
    public static class SchemaMigrator
    {
        private const string SchemaVersion = "1";

        public static void MaybeUpgrade(SQLiteConnection connection)
        {
            SchemaCreator.CreateAll(connection);

            // Checked on the table itself, not on db_schema_version, since a data wipe deletes
            // the settings rows.
            if (!HasColumn(connection, "users", "recovery_code_hash"))
            {
                Execute(connection, "ALTER TABLE users ADD COLUMN recovery_code_hash TEXT;");
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"INSERT INTO settings (key, value) VALUES ('db_schema_version', @version)
                                        ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
                command.Parameters.AddWithValue("@version", SchemaVersion);
                command.ExecuteNonQuery();
            }
        }

        private static bool HasColumn(SQLiteConnection connection, string table, string column)
        {
            using (var command = connection.CreateCommand())
            {
                // table is one of the constant names above, never user input.
                command.CommandText = "PRAGMA table_info(" + table + ");";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (string.Equals(reader["name"] as string, column, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
