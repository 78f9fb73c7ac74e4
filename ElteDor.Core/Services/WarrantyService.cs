using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Lists the sold items that carry a warranty, for the manager-only warranty screen: every
    /// phone line and every service line with a warranty of more than 0 months, on sales that are
    /// not cancelled. Expired items stay in the list with IsActive false.
    /// </summary>
    public class WarrantyService
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private const string LabelDateFormat = "dd/MM/yyyy";

        /// <summary>
        /// The customer join is a LEFT JOIN, so walk-in sales are listed with no customer.
        /// </summary>
        private const string FromClause =
            " FROM sale_items JOIN sales ON sales.id = sale_items.sale_id" +
            " LEFT JOIN customers ON customers.id = sales.customer_id";

        private readonly SqliteConnectionFactory _connectionFactory;
        private readonly WarrantySettingsRepository _warrantySettingsRepository;

        public WarrantyService(SqliteConnectionFactory connectionFactory, WarrantySettingsRepository warrantySettingsRepository)
        {
            _connectionFactory = connectionFactory;
            _warrantySettingsRepository = warrantySettingsRepository;
        }

        /// <summary>
        /// page is 1-based; newest sales come first.
        /// </summary>
        public List<WarrantyRow> ListPaginated(string role, int page, int pageSize, string? search = null)
        {
            PermissionService.RequireManager(role);
            var (whereClause, parameters) = BuildFilter(search);

            var rows = new List<WarrantyRow>();
            var now = DateTime.Now;
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT sale_items.product_type, sale_items.name_snapshot, sale_items.imei_snapshot, " +
                    "sale_items.product_snapshot_json, sale_items.warranty_months_snapshot, sale_items.note_snapshot, " +
                    "sales.sold_at, customers.name AS customer_name, customers.phone AS customer_phone" +
                    FromClause + whereClause +
                    " ORDER BY sales.sold_at DESC, sale_items.id DESC LIMIT @pageSize OFFSET @offset;";
                foreach (var kv in parameters) command.Parameters.AddWithValue(kv.Key, kv.Value);
                command.Parameters.AddWithValue("@pageSize", pageSize);
                command.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) rows.Add(MapRow(reader, now));
                }
            }
            return rows;
        }

        public int Count(string role, string? search = null)
        {
            PermissionService.RequireManager(role);
            var (whereClause, parameters) = BuildFilter(search);

            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*)" + FromClause + whereClause + ";";
                foreach (var kv in parameters) command.Parameters.AddWithValue(kv.Key, kv.Value);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Count and ListPaginated share this filter, so the total and the pages agree. A blank
        /// search adds no condition; otherwise the trimmed text matches IMEI, product name,
        /// customer name or customer phone.
        /// </summary>
        private static (string whereClause, Dictionary<string, object> parameters) BuildFilter(string? search)
        {
            var parameters = new Dictionary<string, object>
            {
                ["@cancelled"] = "cancelled",
                ["@phone"] = "phone",
                ["@service"] = "service",
            };
            var whereClause = " WHERE sales.status != @cancelled" +
                " AND (sale_items.product_type = @phone" +
                " OR (sale_items.product_type = @service AND sale_items.warranty_months_snapshot > 0))";

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClause += " AND (sale_items.imei_snapshot LIKE @search OR sale_items.name_snapshot LIKE @search" +
                    " OR customers.name LIKE @search OR customers.phone LIKE @search)";
                parameters["@search"] = "%" + search.Trim() + "%";
            }
            return (whereClause, parameters);
        }

        /// <summary>
        /// A phone's duration is the warranty setting for its condition at sale, read from the
        /// product snapshot (no condition counts as new); a service's is its warranty months
        /// snapshot. A "day" unit adds days, any other unit months.
        /// </summary>
        private WarrantyRow MapRow(SQLiteDataReader reader, DateTime now)
        {
            var soldAt = DateTime.ParseExact((string)reader["sold_at"], DateFormat, CultureInfo.InvariantCulture);
            DateTime expiry;
            string conditionLabel;
            if ((string)reader["product_type"] == "service")
            {
                conditionLabel = "Dịch vụ";
                expiry = soldAt.AddMonths(Convert.ToInt32(reader["warranty_months_snapshot"]));
            }
            else
            {
                var json = reader["product_snapshot_json"] as string;
                var snapshot = string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<Product>(json);
                var condition = snapshot?.ConditionStatus ?? "new";
                conditionLabel = condition == "old" ? "Cũ" : "Mới";
                var duration = _warrantySettingsRepository.GetDuration(condition);
                expiry = duration.Unit == "day" ? soldAt.AddDays(duration.Value) : soldAt.AddMonths(duration.Value);
            }

            bool isActive = expiry > now;
            return new WarrantyRow
            {
                Imei = reader["imei_snapshot"] as string,
                Name = (string)reader["name_snapshot"],
                CustomerName = reader["customer_name"] as string,
                CustomerPhone = reader["customer_phone"] as string,
                ConditionLabel = conditionLabel,
                SoldAtLabel = soldAt.ToString(LabelDateFormat, CultureInfo.InvariantCulture),
                ExpiryLabel = expiry.ToString(LabelDateFormat, CultureInfo.InvariantCulture),
                // A part of a day left counts as a whole day, so an active row never shows 0.
                TimeLeftLabel = isActive ? $"Còn {(int)Math.Ceiling((expiry - now).TotalDays)} ngày" : "Hết hạn",
                IsActive = isActive,
                Note = reader["note_snapshot"] as string,
            };
        }
    }
}
