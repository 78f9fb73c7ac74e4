/*
 * Stores panic rules in the panic_rules table, each pairing a keyword and match field with a
 * hardware cause and a confidence. Paged listing comes from BaseRepository, which this class
 * supplies with TableName and MapRow. Insert and Update write timestamps as invariant-culture
 * strings in DateFormat, and MapRow parses them back with that same format, so the writers and the
 * reader must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class PanicRuleRepository : BaseRepository<PanicRule>
    {
        /// <summary>
        /// A row written in any other layout makes DateTime.ParseExact in MapRow throw a
        /// FormatException.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public PanicRuleRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory)
        {
        }

        protected override string TableName => "panic_rules";

        public List<PanicRule> ListAll()
        {
            // Reads every rule as one page, since the page size is int.MaxValue, sorted by
            // keyword.
            return ListPaginated(page: 1, pageSize: int.MaxValue, whereClause: null, parameters: null, orderBy: "keyword ASC");
        }

        /// <summary>
        /// Overwrites CreatedAt and UpdatedAt on the passed rule with one shared timestamp, then
        /// sets rule.Id from the new row. The caller's object then matches the stored row except
        /// for sub-second precision, which the string format drops.
        /// </summary>
        public long Insert(PanicRule rule)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                var now = DateTime.Now;
                rule.CreatedAt = now;
                rule.UpdatedAt = now;

                // The INSERT yields no rows, so ExecuteScalar returns the result of the trailing
                // SELECT last_insert_rowid(), which runs on the same connection.
                command.CommandText =
                    "INSERT INTO panic_rules (keyword, match_field, hardware_cause, confidence, suggested_action, " +
                    "device_model_pattern, created_at, updated_at) VALUES (@keyword, @matchField, @cause, @confidence, @action, " +
                    "@modelPattern, @createdAt, @updatedAt); SELECT last_insert_rowid();";

                command.Parameters.AddWithValue("@keyword", rule.Keyword);
                command.Parameters.AddWithValue("@matchField", rule.MatchField);
                command.Parameters.AddWithValue("@cause", rule.HardwareCause);
                command.Parameters.AddWithValue("@confidence", rule.Confidence);
                // Optional fields go in as SQL NULL when they are null; keyword, match field,
                // cause and confidence are bound as they are.
                command.Parameters.AddWithValue("@action", (object)rule.SuggestedAction ?? DBNull.Value);
                command.Parameters.AddWithValue("@modelPattern", (object)rule.DeviceModelPattern ?? DBNull.Value);
                command.Parameters.AddWithValue("@createdAt", now.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@updatedAt", now.ToString(DateFormat, CultureInfo.InvariantCulture));

                long newId = Convert.ToInt64(command.ExecuteScalar());
                rule.Id = newId;
                return newId;
            }
        }

        /// <summary>
        /// Rewrites every editable column of the row with rule.Id and refreshes updated_at in the
        /// database only; created_at and the object's UpdatedAt are left unchanged.
        /// </summary>
        public void Update(PanicRule rule)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE panic_rules SET keyword = @keyword, match_field = @matchField, hardware_cause = @cause, " +
                    "confidence = @confidence, suggested_action = @action, device_model_pattern = @modelPattern, " +
                    "updated_at = @updatedAt WHERE id = @id;";

                command.Parameters.AddWithValue("@keyword", rule.Keyword);
                command.Parameters.AddWithValue("@matchField", rule.MatchField);
                command.Parameters.AddWithValue("@cause", rule.HardwareCause);
                command.Parameters.AddWithValue("@confidence", rule.Confidence);
                command.Parameters.AddWithValue("@action", (object)rule.SuggestedAction ?? DBNull.Value);
                command.Parameters.AddWithValue("@modelPattern", (object)rule.DeviceModelPattern ?? DBNull.Value);
                command.Parameters.AddWithValue("@updatedAt", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@id", rule.Id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The four required text columns use a direct string cast, which throws if the stored
        /// value is NULL; the two optional columns use as string and come back as null.
        /// </summary>
        protected override PanicRule MapRow(SQLiteDataReader reader)
        {
            return new PanicRule
            {
                Id = Convert.ToInt64(reader["id"]),
                Keyword = (string)reader["keyword"],
                MatchField = (string)reader["match_field"],
                HardwareCause = (string)reader["hardware_cause"],
                Confidence = (string)reader["confidence"],
                SuggestedAction = reader["suggested_action"] as string,
                DeviceModelPattern = reader["device_model_pattern"] as string,
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.ParseExact((string)reader["updated_at"], DateFormat, CultureInfo.InvariantCulture)
            };
        }
    }
}
