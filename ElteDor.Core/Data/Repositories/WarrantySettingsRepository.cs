/*
 * Reads and writes the warranty length for each condition status, held in warranty_settings as a
 * number plus a unit text. GetDuration returns the stored pair or, when no row exists, a built-in
 * default. SetDuration creates or replaces the row for a status, so after that call the default no
 * longer applies to that status.
 */
using System;
using System.Data.SQLite;

namespace ElteDor.Core.Data.Repositories
{
    public class WarrantyDuration
    {
        public int Value { get; set; }
        public string Unit { get; set; }
    }

    public class WarrantySettingsRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public WarrantySettingsRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public WarrantyDuration GetDuration(string conditionStatus)
        {
            using var connection = _connectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT duration_value, duration_unit FROM warranty_settings WHERE condition_status = @status;";
            cmd.Parameters.AddWithValue("@status", conditionStatus);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return new WarrantyDuration
                {
                    Value = Convert.ToInt32(reader["duration_value"]),
                    Unit = (string)reader["duration_unit"]
                };
            }
            // Fallback when no row exists: status "old" gets 3 months. Every other status,
            // including unknown ones, gets 12 months.
            return conditionStatus == "old"
                ? new WarrantyDuration { Value = 3, Unit = "month" }
                : new WarrantyDuration { Value = 12, Unit = "month" };
        }

        public void SetDuration(string conditionStatus, int value, string unit)
        {
            using var connection = _connectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            // The upsert needs a unique or primary key on condition_status. A second call for the
            // same status replaces value and unit instead of adding a row.
            cmd.CommandText = @"INSERT INTO warranty_settings (condition_status, duration_value, duration_unit)
                                VALUES (@status, @value, @unit)
                                ON CONFLICT(condition_status) DO UPDATE SET duration_value=excluded.duration_value, duration_unit=excluded.duration_unit;";
            cmd.Parameters.AddWithValue("@status", conditionStatus);
            cmd.Parameters.AddWithValue("@value", value);
            cmd.Parameters.AddWithValue("@unit", unit);
            cmd.ExecuteNonQuery();
        }
    }
}
