/*
 * Persists products in the products table and answers lookups on it: duplicate checks by SKU, by
 * IMEI, or by name and type, plus aggregate stock figures. Insert and Update share
 * BindCommonParameters, so both statements bind the same named values, and each then adds its own
 * timestamp and id parameters. Timestamps are written as invariant strings in DateFormat and
 * parsed back with the same format in MapRow. MapRow turns a row into a Product for these lookups
 * and is passed to BaseRepository along with TableName.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class ProductRepository : BaseRepository<Product>
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public ProductRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory)
        {
        }

        protected override string TableName => "products";

        /// <summary>
        /// True when at least one product row has this SKU; no row is excluded, so a product's own
        /// SKU also counts.
        /// </summary>
        public bool SkuExists(string sku)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM products WHERE sku = @sku;";
                command.Parameters.AddWithValue("@sku", sku);
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// whereClause is placed verbatim after WHERE, and its placeholders must match the keys in
        /// parameters; a blank clause covers the whole table.
        /// </summary>
        public InventoryStats GetInventoryStats(string whereClause, Dictionary<string, object> parameters)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                string where = string.IsNullOrWhiteSpace(whereClause) ? "" : "WHERE " + whereClause;
                // Example: quantities 3, 0 and 5 with cost prices 10, NULL and 2 give total 3,
                // inStock 2, outOfStock 1 and totalValue 3*10 + 0 + 5*2 = 40. A missing cost price
                // counts as 0, and a negative quantity falls into neither stock count.
                command.CommandText = $@"SELECT
 COUNT(*) AS total,
 SUM(CASE WHEN quantity > 0 THEN 1 ELSE 0 END) AS inStock,
 SUM(CASE WHEN quantity = 0 THEN 1 ELSE 0 END) AS outOfStock,
 SUM(COALESCE(cost_price, 0) * quantity) AS totalValue
FROM products {where};";

                if (parameters != null)
                {
                    foreach (var param in parameters)
                        command.Parameters.AddWithValue(param.Key, param.Value);
                }

                using (var reader = command.ExecuteReader())
                {
                    // An aggregate query always returns exactly one row, so the result of Read is
                    // not checked. With no matching products COUNT is 0 but each SUM is NULL,
                    // which the DBNull checks map to 0.
                    reader.Read();
                    return new InventoryStats
                    {
                        TotalProducts = reader["total"] == DBNull.Value ? 0 : Convert.ToInt32(reader["total"]),
                        InStockCount = reader["inStock"] == DBNull.Value ? 0 : Convert.ToInt32(reader["inStock"]),
                        OutOfStockCount = reader["outOfStock"] == DBNull.Value ? 0 : Convert.ToInt32(reader["outOfStock"]),
                        TotalInventoryValue = reader["totalValue"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["totalValue"])
                    };
                }
            }
        }

        /// <summary>
        /// Fills CreatedAt and UpdatedAt only while they are still default, so a caller can supply
        /// its own times; the new id is returned, and product.Id is left as it was.
        /// </summary>
        public long Insert(Product product)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                var now = DateTime.Now;
                command.CommandText = @"INSERT INTO products (sku, type, name, capacity, color, condition_status,
 spec_note, imei, model_generation, service_kind, cost_price, sale_price, supplier_id, quantity, created_at, updated_at)
VALUES (@sku, @type, @name, @capacity, @color, @conditionStatus, @specNote, @imei, @modelGeneration, @serviceKind,
 @costPrice, @salePrice, @supplierId, @quantity, @createdAt, @updatedAt);
SELECT last_insert_rowid();";

                if (product.CreatedAt == default(DateTime)) product.CreatedAt = now;
                if (product.UpdatedAt == default(DateTime)) product.UpdatedAt = now;

                BindCommonParameters(command, product);
                command.Parameters.AddWithValue("@createdAt", product.CreatedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@updatedAt", product.UpdatedAt.ToString(DateFormat, CultureInfo.InvariantCulture));

                // The INSERT returns no rows, so the scalar is the id from the trailing SELECT
                // last_insert_rowid().
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Overwrites all editable columns of the row with product.Id and stamps updated_at with
        /// the current time; created_at in the table and UpdatedAt on the object stay as they were.
        /// </summary>
        public void Update(Product product)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"UPDATE products SET sku = @sku, type = @type, name = @name, capacity = @capacity,
 color = @color, condition_status = @conditionStatus, spec_note = @specNote, imei = @imei,
 model_generation = @modelGeneration, service_kind = @serviceKind, cost_price = @costPrice, sale_price = @salePrice,
 supplier_id = @supplierId, quantity = @quantity, updated_at = @updatedAt WHERE id = @id;";

                BindCommonParameters(command, product);
                command.Parameters.AddWithValue("@updatedAt", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@id", product.Id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first row whose IMEI equals the argument exactly, or null when none matches.
        /// </summary>
        public Product FindByImei(string imei)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM products WHERE imei = @imei LIMIT 1;";
                command.Parameters.AddWithValue("@imei", imei);
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? MapRow(reader) : null;
            }
        }

        /// <summary>
        /// Filters by type in SQL and by name in memory, returning the first row read whose trimmed
        /// name equals name, ignoring case; excludeId leaves out the row with that id.
        /// </summary>
        public Product FindByNameAndType(string name, string type, long? excludeId = null)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM products WHERE type = @type" + (excludeId.HasValue ? " AND id != @excludeId" : "") + ";";
                command.Parameters.AddWithValue("@type", type);
                if (excludeId.HasValue)
                    command.Parameters.AddWithValue("@excludeId", excludeId.Value);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var p = MapRow(reader);
                        // Only the stored name is trimmed: a stored ' Case A ' matches 'case a'
                        // but not ' case a', and a null stored name never matches a non-null name.
                        if (string.Equals(p.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                            return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Binds the parameters that Insert and Update have in common; optional fields become SQL
        /// NULL when null, while type, name and quantity are bound as they are.
        /// </summary>
        private static void BindCommonParameters(SQLiteCommand command, Product product)
        {
            command.Parameters.AddWithValue("@sku", (object)product.Sku ?? DBNull.Value);
            command.Parameters.AddWithValue("@type", product.Type);
            command.Parameters.AddWithValue("@name", product.Name);
            command.Parameters.AddWithValue("@capacity", (object)product.Capacity ?? DBNull.Value);
            command.Parameters.AddWithValue("@color", (object)product.Color ?? DBNull.Value);
            command.Parameters.AddWithValue("@conditionStatus", (object)product.ConditionStatus ?? DBNull.Value);
            command.Parameters.AddWithValue("@specNote", (object)product.SpecNote ?? DBNull.Value);
            command.Parameters.AddWithValue("@imei", (object)product.Imei ?? DBNull.Value);
            command.Parameters.AddWithValue("@modelGeneration", (object)product.ModelGeneration ?? DBNull.Value);
            command.Parameters.AddWithValue("@serviceKind", (object)product.ServiceKind ?? DBNull.Value);
            command.Parameters.AddWithValue("@costPrice", (object)product.CostPrice ?? DBNull.Value);
            command.Parameters.AddWithValue("@salePrice", (object)product.SalePrice ?? DBNull.Value);
            command.Parameters.AddWithValue("@supplierId", (object)product.SupplierId ?? DBNull.Value);
            command.Parameters.AddWithValue("@quantity", product.Quantity);
        }

        /// <summary>
        /// type, name, quantity, created_at and updated_at must be non-NULL, because they are cast
        /// or converted directly; the other columns map NULL to null.
        /// </summary>
        protected override Product MapRow(SQLiteDataReader reader)
        {
            return new Product
            {
                Id = Convert.ToInt64(reader["id"]),
                Sku = reader["sku"] as string,
                Type = (string)reader["type"],
                Name = (string)reader["name"],
                Capacity = reader["capacity"] as string,
                Color = reader["color"] as string,
                ConditionStatus = reader["condition_status"] as string,
                SpecNote = reader["spec_note"] as string,
                Imei = reader["imei"] as string,
                ModelGeneration = reader["model_generation"] as string,
                ServiceKind = reader["service_kind"] as string,
                CostPrice = reader["cost_price"] != DBNull.Value ? Convert.ToDecimal(reader["cost_price"]) : (decimal?)null,
                SalePrice = reader["sale_price"] != DBNull.Value ? Convert.ToDecimal(reader["sale_price"]) : (decimal?)null,
                SupplierId = reader["supplier_id"] != DBNull.Value ? Convert.ToInt64(reader["supplier_id"]) : (long?)null,
                Quantity = Convert.ToInt32(reader["quantity"]),
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.ParseExact((string)reader["updated_at"], DateFormat, CultureInfo.InvariantCulture)
            };
        }
    }
}
