/*
 * Reads and writes string values in a key-value settings table, with one row per key and a fresh
 * connection for each call.
 */
using System.Data.SQLite;

namespace ElteDor.Core.Data.Repositories
{
    public class SettingsRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public SettingsRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns null when the key has no row, or when its stored value is NULL or not text.
        /// </summary>
        public string GetValue(string key)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM settings WHERE key = @key;";
                command.Parameters.AddWithValue("@key", key);
                return command.ExecuteScalar() as string;
            }
        }

        public void SetValue(string key, string value)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Works as an upsert: a new key inserts a row, and an existing key has its value
                // replaced by excluded.value, the value just proposed. This needs key to be unique
                // or the primary key, otherwise ON CONFLICT(key) is rejected.
                command.CommandText = @"INSERT INTO settings (key, value) VALUES (@key, @value)
                                        ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value);
                command.ExecuteNonQuery();
            }
        }
    }
}
