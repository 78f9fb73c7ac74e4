/*
 * Persists customers in the customers table on top of the shared base queries. It adds lookups by
 * code and phone, insert and update, and two counts over customers and sales. Dates are written as
 * invariant text in one fixed pattern and read back with ParseExact in MapRow, so every writer and
 * the reader must use the same DateFormat. One helper binds the common columns for both Insert and
 * Update, so both send the same optional fields as SQL NULL when they are null.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class CustomerRepository : BaseRepository<Customer>
    {
        /// <summary>
        /// The format keeps whole seconds only, so milliseconds are lost on write and a value read
        /// back can differ from the one held in memory.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public CustomerRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory)
        {
        }

        protected override string TableName => "customers";

        public bool CodeExists(string code)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM customers WHERE code = @code;";
                command.Parameters.AddWithValue("@code", code);
                // Returns true when any row has the code. The schema also marks code UNIQUE, so an
                // Insert with a taken code fails at the database.
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        public Customer FindByPhone(string phone, long? excludeId = null)
        {
            // Null, empty or blank input returns null without running a query.
            if (string.IsNullOrWhiteSpace(phone))
                return null;

            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The excludeId condition is added only when a value is given, and its parameter
                // is bound under the same check. At most one match comes back.
                command.CommandText = "SELECT * FROM customers WHERE phone = @phone"
                    + (excludeId.HasValue ? " AND id != @excludeId" : "") + " LIMIT 1;";
                // The input is trimmed, but the stored phone is compared as it was saved. A row
                // saved with surrounding spaces therefore does not match.
                command.Parameters.AddWithValue("@phone", phone.Trim());
                if (excludeId.HasValue)
                {
                    command.Parameters.AddWithValue("@excludeId", excludeId.Value);
                }

                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? MapRow(reader) : null;
                }
            }
        }

        public long Insert(Customer customer)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                var now = DateTime.Now;
                command.CommandText =
                    @"INSERT INTO customers (code, name, phone, address, email, note, created_at, updated_at)
                      VALUES (@code, @name, @phone, @address, @email, @note, @createdAt, @updatedAt);
                      SELECT last_insert_rowid();";
                // Default timestamps are replaced on the passed object itself, so the caller sees
                // the stamped values. Explicit values are kept as they are.
                if (customer.CreatedAt == default(DateTime))
                    customer.CreatedAt = now;
                if (customer.UpdatedAt == default(DateTime))
                    customer.UpdatedAt = now;
                BindCommonParameters(command, customer);
                command.Parameters.AddWithValue("@code", customer.Code);
                command.Parameters.AddWithValue("@createdAt", customer.CreatedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@updatedAt", customer.UpdatedAt.ToString(DateFormat, CultureInfo.InvariantCulture));

                // The batch ends with last_insert_rowid on the same connection, so the scalar is
                // the new row's id. That id is returned but not written back to customer.Id.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        public void Update(Customer customer)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Code and created_at are not in the SET list, so neither changes after insert.
                command.CommandText =
                    @"UPDATE customers SET name = @name, phone = @phone, address = @address,
                        email = @email, note = @note, updated_at = @updatedAt
                      WHERE id = @id;";
                BindCommonParameters(command, customer);
                // updated_at is always the current time. customer.UpdatedAt is ignored and is not
                // refreshed on the object.
                command.Parameters.AddWithValue("@updatedAt", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@id", customer.Id);
                command.ExecuteNonQuery();
            }
        }

        public int CountNewThisMonth()
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // created_at is written in local time, so the current month is also taken with
                // localtime. Comparing the year-month prefixes counts rows created since the first
                // day of this month.
                command.CommandText = "SELECT COUNT(*) FROM customers WHERE strftime('%Y-%m', created_at) = strftime('%Y-%m', 'now', 'localtime');";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public int CountWithDebt()
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Counts distinct customers, not sales. A sale counts when it has a customer, is
                // not cancelled, and its payment_methods text contains debt anywhere. SQLite LIKE
                // matches this case-insensitively for ASCII, and a NULL payment_methods never
                // matches.
                command.CommandText = "SELECT COUNT(DISTINCT customer_id) FROM sales WHERE customer_id IS NOT NULL AND status != 'cancelled' AND payment_methods LIKE '%debt%';";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static void BindCommonParameters(SQLiteCommand command, Customer customer)
        {
            command.Parameters.AddWithValue("@name", customer.Name);
            // The object cast lets a null string fall through to DBNull, which binds as SQL NULL.
            command.Parameters.AddWithValue("@phone", (object)customer.Phone ?? DBNull.Value);
            command.Parameters.AddWithValue("@address", (object)customer.Address ?? DBNull.Value);
            command.Parameters.AddWithValue("@email", (object)customer.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("@note", (object)customer.Note ?? DBNull.Value);
        }

        protected override Customer MapRow(SQLiteDataReader reader)
        {
            // code and name are cast directly because the schema makes them NOT NULL. The optional
            // columns use as, which turns DBNull into null. ParseExact throws if a stored date is
            // not in DateFormat.
            return new Customer
            {
                Id = Convert.ToInt64(reader["id"]),
                Code = (string)reader["code"],
                Name = (string)reader["name"],
                Phone = reader["phone"] as string,
                Address = reader["address"] as string,
                Email = reader["email"] as string,
                Note = reader["note"] as string,
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.ParseExact((string)reader["updated_at"], DateFormat, CultureInfo.InvariantCulture),
            };
        }
}

}
