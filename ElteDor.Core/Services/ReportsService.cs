/*
 * Builds manager-only sales reports and deletes sales records, and every public method first calls
 * PermissionService.RequireManager. Query reads joined line and order rows through BuildWhere and
 * ReadLineRows and totals revenue and gross profit after spreading each order's bill discount over
 * its lines. It also groups by day for a chart, ranks the five best-selling names by units, and
 * runs a second read without the type filter for per-type figures. DeleteByRange and DeleteAll
 * remove sales and their items in one transaction and then write an activity log entry. Date
 * ranges become inclusive text bounds from DateBounds and DateCutoff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElteDor.Core.Data;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class ReportsService
    {
        /// <summary>
        /// Stored sold_at text must match this pattern exactly, because ReadLineRows parses it with
        /// ParseExact. Its fixed-width fields also let the SQL bounds compare as text in time
        /// order.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly SqliteConnectionFactory _connectionFactory;

        public ReportsService(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public ReportSummary Query(string role, ReportFilters filters)
        {
            PermissionService.RequireManager(role);

            // One connection serves both reads below, the filtered one and the one without the
            // type filter.
            using (var connection = _connectionFactory.OpenConnection())
            {
                var (whereClause, parameters) = BuildWhere(filters, withType: true);
                var rows = ReadLineRows(connection, whereClause, parameters);

                decimal revenue = 0m, grossProfit = 0m;
                var orderIds = new HashSet<long>();
                // Keyed by sale id, so an order with several lines counts its total once: two
                // lines of a 500 debt order give DebtTotal 500, not 1000.
                var debtByOrder = new Dictionary<long, decimal>();
                // An ordinal sort of yyyy-MM-dd keys is chronological, so chart points come out
                // oldest first.
                var chartByDay = new SortedDictionary<string, (decimal revenue, decimal profit)>(StringComparer.Ordinal);
                // Keyed by the name snapshot, so lines with the same name merge into one ranking
                // entry.
                var unitsByName = new Dictionary<string, int>();

                foreach (var row in rows)
                {
                    decimal lineGross = row.SalePrice * row.Qty;
                    decimal lineCost = row.CostPrice * row.Qty;
                    // Phân bổ chiết khấu bill về theo đúng phần doanh thu từng dòng, để tổng các dòng
                    // khớp doanh thu thực tế sau giảm giá — không để lệch so với số tiền thực thu.
                    decimal allocatedDiscount = AllocateLineDiscount(lineGross, row.OrderSubtotal, row.OrderDiscountAmount);
                    // Worked example: subtotal 1000, discount 100, gross 300, cost 200 gives a
                    // share of 30, revenue 270 and profit 70. Revenue is floored at zero but
                    // profit is not.
                    decimal lineRevenue = Math.Max(0, lineGross - allocatedDiscount);
                    decimal lineGrossProfit = (lineGross - lineCost) - allocatedDiscount;

                    revenue += lineRevenue;
                    grossProfit += lineGrossProfit;
                    orderIds.Add(row.SaleId);
                    // This is a substring test on the stored text. Every line of one sale carries
                    // the same OrderTotal, so rewriting the entry is harmless.
                    if (row.PaymentMethods != null && row.PaymentMethods.Contains("debt")) debtByOrder[row.SaleId] = row.OrderTotal;

                    string day = row.SoldAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (!chartByDay.ContainsKey(day)) chartByDay[day] = (0m, 0m);
                    chartByDay[day] = (chartByDay[day].revenue + lineRevenue, chartByDay[day].profit + lineGrossProfit);

                    if (!unitsByName.ContainsKey(row.NameSnapshot)) unitsByName[row.NameSnapshot] = 0;
                    unitsByName[row.NameSnapshot] += row.Qty;
                }

                var chart = chartByDay.Select(kv => new DailyChartPoint { Date = kv.Key, Revenue = kv.Value.revenue, Profit = kv.Value.profit }).ToList();

                // Percent is relative to the top seller: units 40 and 30 give 100 and 75. When
                // there are no rows, maxUnits stays 0 and the guard avoids dividing by zero.
                var ranked = unitsByName.OrderByDescending(kv => kv.Value).Take(5).ToList();
                int maxUnits = ranked.Count > 0 ? ranked[0].Value : 0;
                var topSelling = new List<TopSellingItem>();
                int rank = 1;
                foreach (var kv in ranked)
                    topSelling.Add(new TopSellingItem
                    {
                        Rank = rank++,
                        Name = kv.Key,
                        Qty = kv.Value,
                        Percent = maxUnits > 0 ? (int)Math.Round((double)kv.Value / maxUnits * 100) : 0
                    });

                // Số lượng bán theo loại (tối giản): lọc KHÔNG theo loại, dùng chung khoảng thời gian/NV/thanh toán
                var (whereClauseNoType, parametersNoType) = BuildWhere(filters, withType: false);
                // This pass ignores filters.Type, so all three buckets are filled even when the
                // main figures are limited to one type.
                var rowsNoType = ReadLineRows(connection, whereClauseNoType, parametersNoType);
                // All three keys are always present in the result, with zero values when nothing
                // matched.
                var qtyByType = new Dictionary<string, ProductTypeStats>
                {
                    ["phone"] = new ProductTypeStats(),
                    ["part"] = new ProductTypeStats(),
                    ["service"] = new ProductTypeStats()
                };
                foreach (var row in rowsNoType)
                {
                    // Product types other than the three seeded keys are left out of these stats.
                    if (!qtyByType.ContainsKey(row.ProductType)) continue;
                    decimal lineGross = row.SalePrice * row.Qty;
                    decimal lineCost = row.CostPrice * row.Qty;
                    decimal allocatedDiscount = AllocateLineDiscount(lineGross, row.OrderSubtotal, row.OrderDiscountAmount);
                    var bucket = qtyByType[row.ProductType];
                    bucket.Qty += row.Qty;
                    bucket.Revenue += Math.Max(0, lineGross - allocatedDiscount);
                    bucket.Profit += (lineGross - lineCost) - allocatedDiscount;
                }

                // OrderCount counts distinct sale ids among the filtered lines. With a type
                // filter, it counts only orders that contain that type.
                return new ReportSummary
                {
                    Revenue = revenue,
                    GrossProfit = grossProfit,
                    OrderCount = orderIds.Count,
                    DebtTotal = debtByOrder.Values.Sum(),
                    DebtCount = debtByOrder.Count,
                    Chart = chart,
                    TopSelling = topSelling,
                    QtyByType = qtyByType
                };
            }
        }

        /// <summary>
        /// Uses the same date bounds as Query, but ignores the seller, payment, type and
        /// cancelled-status conditions. Returns the number of sales removed.
        /// </summary>
        public int DeleteByRange(string role, ReportFilters filters)
        {
            PermissionService.RequireManager(role);
            var (from, to) = DateBounds(filters);
            // Throws when neither bound resolves, for example an unrecognised range, or "custom"
            // with both dates badly shaped.
            if (from == null && to == null)
                throw new ArgumentException("Chọn khoảng thời gian trước khi xóa.");

            using (var connection = _connectionFactory.OpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                // The ids are collected first, so both DELETE statements act on the same set
                // inside the transaction.
                var ids = new List<long>();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    var conditions = new List<string>();
                    if (from != null) conditions.Add("sold_at >= @from");
                    if (to != null) conditions.Add("sold_at <= @to");
                    cmd.CommandText = "SELECT id FROM sales WHERE " + string.Join(" AND ", conditions) + ";";
                    if (from != null) cmd.Parameters.AddWithValue("@from", from);
                    if (to != null) cmd.Parameters.AddWithValue("@to", to);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) ids.Add(Convert.ToInt64(reader["id"]));
                }

                // With no ids the deletes are skipped, since "IN ()" is not valid SQL. The
                // transaction still commits and logs a count of 0.
                if (ids.Count > 0)
                {
                    // Builds one placeholder per id: three ids give "@id0,@id1,@id2".
                    string paramList = string.Join(",", ids.Select((_, i) => $"@id{i}"));
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Items are deleted before their sales, so no item row is left pointing at
                        // a removed sale.
                        cmd.CommandText = "DELETE FROM sale_items WHERE sale_id IN (" + paramList + ");";
                        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue($"@id{i}", ids[i]);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "DELETE FROM sales WHERE id IN (" + paramList + ");";
                        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue($"@id{i}", ids[i]);
                        cmd.ExecuteNonQuery();
                    }
                }

                // The log entry is written only after a successful commit. An exception before
                // this point disposes the transaction without committing.
                tx.Commit();
                ActivityLog.Record("delete", "report", $"Xóa {ids.Count} đơn bán hàng theo khoảng thời gian đã chọn");
                return ids.Count;
            }
        }

        public void DeleteAll(string role)
        {
            PermissionService.RequireManager(role);
            using (var connection = _connectionFactory.OpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Both tables are cleared in one transaction, items first.
                    cmd.CommandText = "DELETE FROM sale_items; DELETE FROM sales;";
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                ActivityLog.Record("delete", "report", "Xóa TOÀN BỘ dữ liệu đơn bán hàng");
            }
        }

        /// <summary>
        /// Phần chiết khấu bill của một dòng, theo đúng tỉ lệ doanh thu của dòng đó trên tổng đơn (làm tròn từng dòng).
        /// </summary>
        private static decimal AllocateLineDiscount(decimal lineGrossRevenue, decimal orderSubtotal, decimal orderDiscountAmount)
        {
            // Returns zero when there is no discount or the subtotal is not positive, which also
            // avoids dividing by zero.
            if (orderDiscountAmount <= 0 || orderSubtotal <= 0) return 0m;
            // Rounds to a whole unit per line, so shares may not sum to the discount: 100 over
            // three equal lines of a 300 subtotal gives 33 each, 99 in total.
            return Math.Round(orderDiscountAmount * lineGrossRevenue / orderSubtotal, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// One joined line; the order-level fields repeat on every line of the same sale.
        /// </summary>
        private class LineRow
        {
            public string ProductType;
            public string NameSnapshot;
            public int Qty;
            public decimal CostPrice;
            public decimal SalePrice;
            public long SaleId;
            public DateTime SoldAt;
            public string PaymentMethods;
            public decimal OrderTotal;
            public decimal OrderSubtotal;
            public decimal OrderDiscountAmount;
        }

        /// <summary>
        /// The where clause is spliced in as text, while filter values are bound through the
        /// parameter dictionary from BuildWhere.
        /// </summary>
        private static List<LineRow> ReadLineRows(System.Data.SQLite.SQLiteConnection connection, string whereClause, Dictionary<string, object> parameters)
        {
            var rows = new List<LineRow>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT si.product_type, si.name_snapshot, si.qty, si.cost_price_snapshot, si.sale_price_snapshot, " +
                                  "s.id AS sale_id, s.sold_at, s.payment_methods, s.total, s.subtotal, s.discount_amount " +
                                  "FROM sale_items si JOIN sales s ON s.id = si.sale_id WHERE " + whereClause + ";";
                foreach (var kv in parameters) cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new LineRow
                        {
                            ProductType = (string)reader["product_type"],
                            NameSnapshot = (string)reader["name_snapshot"],
                            Qty = Convert.ToInt32(reader["qty"]),
                            CostPrice = reader["cost_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["cost_price_snapshot"]),
                            SalePrice = reader["sale_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["sale_price_snapshot"]),
                            SaleId = Convert.ToInt64(reader["sale_id"]),
                            SoldAt = DateTime.ParseExact((string)reader["sold_at"], DateFormat, CultureInfo.InvariantCulture),
                            PaymentMethods = reader["payment_methods"] as string,
                            OrderTotal = Convert.ToDecimal(reader["total"]),
                            OrderSubtotal = Convert.ToDecimal(reader["subtotal"]),
                            OrderDiscountAmount = Convert.ToDecimal(reader["discount_amount"])
                        });
                    }
                }
            }
            return rows;
        }

        private static (string where, Dictionary<string, object>) BuildWhere(ReportFilters filters, bool withType)
        {
            // Cancelled sales are always excluded, and this base condition keeps the WHERE clause
            // from ever being empty.
            var conditions = new List<string> { "s.status != 'cancelled'" };
            var parameters = new Dictionary<string, object>();

            var (from, to) = DateBounds(filters);
            if (from != null) { conditions.Add("s.sold_at >= @from"); parameters["@from"] = from; }
            if (to != null) { conditions.Add("s.sold_at <= @to"); parameters["@to"] = to; }

            if (filters.SellerId.HasValue && filters.SellerId.Value > 0) { conditions.Add("s.seller_id = @sellerId"); parameters["@sellerId"] = filters.SellerId.Value; }
            // Wrapped in % so it matches a substring: "cash" matches "cash,debt".
            if (!string.IsNullOrEmpty(filters.Payment)) { conditions.Add("s.payment_methods LIKE @payment"); parameters["@payment"] = "%" + filters.Payment + "%"; }
            if (withType && !string.IsNullOrEmpty(filters.Type)) { conditions.Add("si.product_type = @type"); parameters["@type"] = filters.Type; }

            return (string.Join(" AND ", conditions), parameters);
        }

        /// <summary>
        /// Returns inclusive bounds as text; a null side means no limit on that side.
        /// </summary>
        private static (string from, string to) DateBounds(ReportFilters filters)
        {
            if (filters.DateRange == "custom")
            {
                // A missing or badly shaped date drops only that side. Only the shape is checked,
                // not whether it is a real calendar date.
                string from = IsValidDate(filters.DateFrom) ? filters.DateFrom + " 00:00:00" : null;
                string to = IsValidDate(filters.DateTo) ? filters.DateTo + " 23:59:59" : null;
                return (from, to);
            }

            if (filters.DateRange == "yesterday")
            {
                var yesterday = DateTime.Now.Date.AddDays(-1);
                string from = yesterday.ToString(DateFormat, CultureInfo.InvariantCulture);
                // Runs from midnight of the previous day to 23:59:59 of that day.
                string to = yesterday.AddDays(1).AddSeconds(-1).ToString(DateFormat, CultureInfo.InvariantCulture);
                return (from, to);
            }

            if (filters.DateRange == "last_month")
            {
                var thisMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                var lastMonthStart = thisMonthStart.AddMonths(-1);
                string from = lastMonthStart.ToString(DateFormat, CultureInfo.InvariantCulture);
                // One second before the first of this month is the last second of last month.
                // AddMonths rolls January back into the previous year.
                string to = thisMonthStart.AddSeconds(-1).ToString(DateFormat, CultureInfo.InvariantCulture);
                return (from, to);
            }

            if (filters.DateRange == "last_quarter")
            {
                var now = DateTime.Now;
                // Month 8 gives 8 - (7 % 3) = 7, the first month of its quarter.
                int thisQuarterStartMonth = now.Month - ((now.Month - 1) % 3);
                var thisQuarterStart = new DateTime(now.Year, thisQuarterStartMonth, 1);
                // For a quarter starting in month 1, AddMonths(-3) gives month 10 of the previous
                // year.
                var lastQuarterStart = thisQuarterStart.AddMonths(-3);
                string from = lastQuarterStart.ToString(DateFormat, CultureInfo.InvariantCulture);
                string to = thisQuarterStart.AddSeconds(-1).ToString(DateFormat, CultureInfo.InvariantCulture);
                return (from, to);
            }

            // Every other range gets only a lower bound.
            string cutoff = DateCutoff(filters.DateRange);
            return (cutoff, null);
        }

        private static string DateCutoff(string range)
        {
            var now = DateTime.Now;
            switch (range)
            {
                case "today": return now.Date.ToString(DateFormat, CultureInfo.InvariantCulture);
                // A rolling seven days from the current time, not from midnight.
                case "week": return now.AddDays(-7).ToString(DateFormat, CultureInfo.InvariantCulture);
                case "month": return new DateTime(now.Year, now.Month, 1).ToString(DateFormat, CultureInfo.InvariantCulture);
                case "quarter":
                    int quarterStartMonth = now.Month - ((now.Month - 1) % 3);
                    return new DateTime(now.Year, quarterStartMonth, 1).ToString(DateFormat, CultureInfo.InvariantCulture);
                // An unknown or null range gives no date bound at all.
                default: return null;
            }
        }

        private static bool IsValidDate(string s)
        {
            // Checks the shape only: "9999-99-99" passes.
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$");
        }
    }
}
