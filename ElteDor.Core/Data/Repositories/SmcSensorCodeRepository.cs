/*
 * Stores and reads rows that pair a device model and hex code with a component name and an
 * optional note, kept in smc_sensor_codes. Insert writes one row, then puts the new rowid on the
 * passed object and returns it. MapRow turns a result row back into an object for the base class's
 * reads. ListAll returns the rows through the base paging method, sorted by device model and then
 * hex code. Timestamps go through DateFormat both ways, so writing and reading must keep the same
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class SmcSensorCodeRepository : BaseRepository<SmcSensorCode>
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public SmcSensorCodeRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory) { }

        protected override string TableName => "smc_sensor_codes";

        public List<SmcSensorCode> ListAll() => ListPaginated(1, int.MaxValue, null, null, "device_model ASC, hex_code ASC");

        public long Insert(SmcSensorCode code)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Always overwrites CreatedAt with the local time, even when the caller has set one.
            // The stored text carries no time zone.
            code.CreatedAt = DateTime.Now;
            cmd.CommandText = @"INSERT INTO smc_sensor_codes (device_model, hex_code, component_name, note, created_at)
                                VALUES (@deviceModel, @hexCode, @componentName, @note, @createdAt); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@deviceModel", code.DeviceModel);
            cmd.Parameters.AddWithValue("@hexCode", code.HexCode);
            cmd.Parameters.AddWithValue("@componentName", code.ComponentName);
            cmd.Parameters.AddWithValue("@note", code.Note ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@createdAt", code.CreatedAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
            // last_insert_rowid() is scoped to the connection, so the SELECT must run on this
            // connection right after the INSERT. It yields the id of the new row.
            var newId = Convert.ToInt64(cmd.ExecuteScalar());
            code.Id = newId;
            return newId;
        }

        protected override SmcSensorCode MapRow(SQLiteDataReader reader)
        {
            return new SmcSensorCode
            {
                Id = Convert.ToInt64(reader["id"]),
                DeviceModel = (string)reader["device_model"],
                HexCode = (string)reader["hex_code"],
                ComponentName = (string)reader["component_name"],
                Note = reader["note"] as string,
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }
}
