/*
 * Keeps the device's license as one row in the license table. ReplaceWithNew clears the table and
 * inserts a fresh active row inside one transaction, and GetCurrent reads back the row with the
 * highest id. The two Update methods change status, expiry and verification time on a row chosen
 * by id. Each call opens and disposes its own connection, so calls share no state other than the
 * database itself.
 */
using System;
using System.Data.SQLite;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class LicenseRepository
    {
        /// <summary>
        /// Twenty-four-hour, second-precision layout used when writing last_verified_at.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly SqliteConnectionFactory _connectionFactory;

        public LicenseRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns the row with the largest id, or null when the table is empty; because
        /// ReplaceWithNew leaves at most one row, this is normally that row.
        /// </summary>
        public LicenseInfo GetCurrent()
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM license ORDER BY id DESC LIMIT 1;";
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? MapRow(reader) : null;
            }
        }

        /// <summary>
        /// Stores a newly activated / restored license for this device, replacing any prior row
        /// (this app keeps one license per device at a time).
        /// </summary>
        public void ReplaceWithNew(string licenseKey, string activationToken, string deviceId,
                                   string durationType, string expiresAt)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // The delete and the insert share one transaction, so if the insert throws, the
                // transaction is disposed without a commit and rolled back, and the prior license
                // row survives.
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM license;";
                    command.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "INSERT INTO license (license_key, key_masked, activation_token, device_id, status, " +
                        "duration_type, expires_at, last_verified_at, current_version) " +
                        "VALUES (@key, @masked, @token, @deviceId, @status, @durationType, @expiresAt, @lastVerifiedAt, @version);";
                    command.Parameters.AddWithValue("@key", licenseKey);
                    // The masked form is computed once here and stored in its own column next to
                    // the full key.
                    command.Parameters.AddWithValue("@masked", ElteDor.Core.License.LicenseKeyMasker.Mask(licenseKey));
                    // A null token is stored as SQL NULL, and MapRow turns it back into null
                    // through its as-string read.
                    command.Parameters.AddWithValue("@token", (object)activationToken ?? DBNull.Value);
                    command.Parameters.AddWithValue("@deviceId", deviceId);
                    // New rows always start as active; among these methods only UpdateStatus can
                    // set another value.
                    command.Parameters.AddWithValue("@status", "active");
                    command.Parameters.AddWithValue("@durationType", durationType);
                    command.Parameters.AddWithValue("@expiresAt", expiresAt);
                    command.Parameters.AddWithValue("@lastVerifiedAt", DateTime.Now.ToString(DateFormat));
                    // current_version is filled from a fixed string literal rather than from any
                    // argument.
                    command.Parameters.AddWithValue("@version", "0.3.1");
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Marks the row active again, stores the new expiry and stamps last_verified_at with the
        /// local time; an id that matches no row changes nothing and raises no error.
        /// </summary>
        public void UpdateAfterVerifySuccess(long id, string expiresAt)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE license SET status = @status, expires_at = @expiresAt, last_verified_at = @lastVerifiedAt WHERE id = @id;";
                command.Parameters.AddWithValue("@status", "active");
                command.Parameters.AddWithValue("@expiresAt", expiresAt);
                command.Parameters.AddWithValue("@lastVerifiedAt", DateTime.Now.ToString(DateFormat));
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the given status string unchecked; expiry and verification time stay untouched.
        /// </summary>
        public void UpdateStatus(long id, string status)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE license SET status = @status WHERE id = @id;";
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every text column is read with as string, so SQL NULL becomes null instead of throwing;
        /// only id is converted directly and must be present.
        /// </summary>
        private static LicenseInfo MapRow(SQLiteDataReader reader)
        {
            return new LicenseInfo
            {
                Id = Convert.ToInt64(reader["id"]),
                LicenseKey = reader["license_key"] as string,
                KeyMasked = reader["key_masked"] as string,
                ActivationToken = reader["activation_token"] as string,
                DeviceId = reader["device_id"] as string,
                Status = reader["status"] as string,
                DurationType = reader["duration_type"] as string,
                ExpiresAt = reader["expires_at"] as string,
                LastVerifiedAt = reader["last_verified_at"] as string,
                CurrentVersion = reader["current_version"] as string
            };
        }
    }
}
