/*
 * Stores sellers in the sellers table, each with a name, branch, base salary and creation time,
 * and manages their link to sales. CountSalesFromSeller reports how many sales reference a seller,
 * and DeleteKeepingSales removes a seller while keeping those sales with no seller set. MapRow
 * parses created_at with the same invariant DateFormat that Insert writes.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class SellerRepository : BaseRepository<Seller>
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public SellerRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory)
        {
        }

        protected override string TableName => "sellers";

        /// <summary>
        /// Sets CreatedAt to the current time only while it is still default, writing it back to
        /// the object; the new id from last_insert_rowid is returned, and seller.Id is not
        /// assigned.
        /// </summary>
        public long Insert(Seller seller)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "INSERT INTO sellers (name, branch, base_salary, created_at) VALUES (@name, @branch, @baseSalary, @createdAt); SELECT last_insert_rowid();";

                if (seller.CreatedAt == default(DateTime))
                    seller.CreatedAt = DateTime.Now;

                command.Parameters.AddWithValue("@name", seller.Name);
                command.Parameters.AddWithValue("@branch", (object)seller.Branch ?? DBNull.Value);
                command.Parameters.AddWithValue("@baseSalary", seller.BaseSalary);
                command.Parameters.AddWithValue("@createdAt", seller.CreatedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// created_at is not part of this statement, so the original creation time always survives
        /// an update.
        /// </summary>
        public void Update(Seller seller)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE sellers SET name = @name, branch = @branch, base_salary = @baseSalary WHERE id = @id;";
                command.Parameters.AddWithValue("@name", seller.Name);
                command.Parameters.AddWithValue("@branch", (object)seller.Branch ?? DBNull.Value);
                command.Parameters.AddWithValue("@baseSalary", seller.BaseSalary);
                command.Parameters.AddWithValue("@id", seller.Id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts the rows in sales whose seller_id equals the given id; the result is 0 when there
        /// are none or the id is unknown.
        /// </summary>
        public int CountSalesFromSeller(long sellerId)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sales WHERE seller_id = @sellerId;";
                command.Parameters.AddWithValue("@sellerId", sellerId);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Deletes the seller and keeps its sales: their seller_id is cleared first, in the same
        /// transaction, so the foreign key does not block the delete.
        /// </summary>
        public void DeleteKeepingSales(long sellerId)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Both statements run in one command and share the single @sellerId parameter;
                    // the UPDATE must come first. If either statement fails, Commit is skipped and
                    // the disposed transaction rolls back both.
                    command.CommandText = "UPDATE sales SET seller_id = NULL WHERE seller_id = @sellerId; DELETE FROM sellers WHERE id = @sellerId;";
                    command.Parameters.AddWithValue("@sellerId", sellerId);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// base_salary and created_at are converted directly and must not be NULL; name and branch
        /// map NULL to null.
        /// </summary>
        protected override Seller MapRow(SQLiteDataReader reader)
        {
            return new Seller
            {
                Id = Convert.ToInt64(reader["id"]),
                Name = reader["name"] as string,
                Branch = reader["branch"] as string,
                BaseSalary = Convert.ToDecimal(reader["base_salary"]),
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, CultureInfo.InvariantCulture)
            };
        }
    }
}
