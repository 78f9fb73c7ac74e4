/*
 * Keeps the suppliers table: insert, rename, a count of linked products, and delete. Each method
 * opens its own connection and disposes it on return, so calls share no state beyond the database.
 * Deleting runs in one transaction that first detaches the supplier's products, so they remain
 * with a null supplier_id. MapRow rebuilds a Supplier from a row for the base class's reads,
 * parsing created_at with the same DateFormat used on insert.
 */
using ElteDor.Core.Domain;
using System;
using System.Data.SQLite;

namespace ElteDor.Core.Data.Repositories
{
    public class SupplierRepository : BaseRepository<Supplier>
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public SupplierRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory)
        {
        }

        protected override string TableName => "suppliers";

        public long Insert(Supplier supplier)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();

            cmd.CommandText = @"
                INSERT INTO suppliers (name, created_at)
                VALUES (@name, @createdAt);
                SELECT last_insert_rowid();
            ";

            // A CreatedAt set by the caller is kept. Only the default DateTime value is replaced
            // with the current local time.
            if (supplier.CreatedAt == default)
                supplier.CreatedAt = DateTime.Now;

            cmd.Parameters.AddWithValue("@name", supplier.Name);
            cmd.Parameters.AddWithValue("@createdAt", supplier.CreatedAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));

            // ExecuteScalar returns the result of the trailing last_insert_rowid(), which is the
            // new supplier's id, and the caller gets it from the return value.
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public void Update(Supplier supplier)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();

            // Only the name changes and created_at stays as it was. An id with no matching row
            // updates nothing and raises no error.
            cmd.CommandText = @"
                UPDATE suppliers
                SET name = @name
                WHERE id = @id;
            ";

            cmd.Parameters.AddWithValue("@name", supplier.Name);
            cmd.Parameters.AddWithValue("@id", supplier.Id);
            cmd.ExecuteNonQuery();
        }

        public int CountProductsFromSupplier(long supplierId)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Returns 0 both for a supplier without products and for an id that does not exist.
            cmd.CommandText = "SELECT COUNT(*) FROM products WHERE supplier_id = @supplierId;";
            cmd.Parameters.AddWithValue("@supplierId", supplierId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Deletes the supplier and keeps its products: their supplier_id is cleared first, in the
        /// same transaction, so the foreign key does not block the delete.
        /// </summary>
        public void DeleteKeepingProducts(long supplierId)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE products SET supplier_id = NULL WHERE supplier_id = @supplierId; DELETE FROM suppliers WHERE id = @supplierId;";
                cmd.Parameters.AddWithValue("@supplierId", supplierId);
                cmd.ExecuteNonQuery();
            }
            // If either statement throws, Commit is not reached and disposing the transaction
            // rolls back both statements. That way the products are never left detached from a
            // supplier that still exists.
            transaction.Commit();
        }

        protected override Supplier MapRow(SQLiteDataReader reader)
        {
            return new Supplier
            {
                Id = Convert.ToInt64(reader["id"]),
                Name = (string)reader["name"],
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }

}
