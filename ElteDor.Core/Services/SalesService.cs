/*
 * Records, edits, cancels and lists sales in a SQLite store, and keeps product stock in step with
 * each sale's items. Every write path opens its own connection and transaction, reads and
 * validates the cart lines into ResolvedLine values, and then writes the sale header, the item
 * rows and the stock changes. It commits before logging the action and rolls back on any
 * exception. A sold phone's product row is deleted, a part's quantity goes down, and services
 * leave stock alone. Each item keeps a JSON snapshot of its product, so cancelling or removing the
 * item can re-insert a phone whose row was deleted. Listing and counting share one WHERE builder,
 * so paging and totals always apply the same filters.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ElteDor.Core.Data;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Stateless apart from the connection factory, so each public call works on its own fresh
    /// connection.
    /// </summary>
    public class SalesService
    {
        /// <summary>
        /// Every timestamp is written and parsed in this fixed-width form, so comparing the text in
        /// SQL orders it the same way as the dates (the period filters rely on this).
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Used only to pick the six random digits of a new sale code.
        /// </summary>
        private static readonly Random Random = new Random();
        /// <summary>
        /// An IMEI is accepted only as exactly 15 digits, for example "356938035643809";
        /// ValidateImeiIfPresent lets an empty value through.
        /// </summary>
        private static readonly Regex ImeiPattern = new Regex(@"^[0-9]{15}$", RegexOptions.Compiled);
        /// <summary>
        /// Default page size for ListPaginated when the caller passes none.
        /// </summary>
        private const int PageSize = 20;
        /// <summary>
        /// Lets the search filter match seller and customer names. The joins are LEFT, so a sale
        /// with no seller or customer still appears.
        /// </summary>
        private const string JoinClause = " LEFT JOIN sellers ON sellers.id = sales.seller_id LEFT JOIN customers ON customers.id = sales.customer_id";

        /// <summary>
        /// Opens a new connection for every public method call; none is shared between calls.
        /// </summary>
        private readonly SqliteConnectionFactory _connectionFactory;

        public SalesService(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        // ========================================================================
        // CREATE SALE
        // ========================================================================
        public SaleResult CreateSale(SaleRequest request)
        {
            // An empty or null cart is rejected before any connection is opened.
            if (request.Lines == null || request.Lines.Count == 0)
                throw new EmptyCartException();

            // The transaction covers validation, the header insert, item inserts and stock
            // changes, so a failure at any step leaves neither a sale nor a stock change behind.
            using (var connection = _connectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // All lines are resolved and validated before any row is written. A bad line
                    // then throws before stock changes and the rollback has nothing partial to
                    // undo. Lines of one part that together exceed its stock throw while stock is
                    // written, and the rollback undoes what was written.
                    var resolved = new List<ResolvedLine>();
                    // Subtotal is the sum of qty × sale price over the resolved lines, for example
                    // 2 × 150000 + 1 × 300000 = 600000. Quantities and prices have already been
                    // clamped at this point.
                    decimal subtotal = 0m;
                    foreach (var line in request.Lines)
                    {
                        // A new sale has no existing item rows, so every line must name a positive
                        // product id.
                        if (line.ProductId == null || line.ProductId <= 0)
                            throw new ArgumentException("Dữ liệu giỏ hàng không hợp lệ.");
                        // Reads the product inside the transaction and applies the per-type rules:
                        // phones are forced to qty 1, parts are checked against stock, services
                        // may override cost.
                        var r = ResolveNewLine(connection, transaction, line);
                        resolved.Add(r);
                        subtotal += r.Qty * r.SalePrice;
                    }

                    // Discount and grand total come from the clamped subtotal, so the stored
                    // totals always match the stored item rows.
                    var discountAmount = PricingCalculator.ComputeDiscount(subtotal, request.DiscountType, request.DiscountValue);
                    var grandTotal = PricingCalculator.ComputeGrandTotal(subtotal, discountAmount);
                    var now = DateTime.Now;
                    // A caller may backdate a sale through SoldAt. created_at always gets the real
                    // current time.
                    var soldAt = request.SoldAt ?? now;
                    // Generated inside the transaction, so the uniqueness check sees the sales
                    // table as this transaction sees it.
                    var saleCode = GenerateSaleCode(connection, transaction);

                    // The header is inserted first because each item row needs the new sale id.
                    var saleId = InsertSale(connection, transaction, saleCode, request, subtotal, discountAmount, grandTotal, soldAt, now);

                    // Item rows and stock changes are written in cart order. A later line of the
                    // same part sees the stock already reduced by earlier lines.
                    foreach (var r in resolved)
                        InsertSaleItemAndAdjustStock(connection, transaction, saleId, r, now);

                    // Logging only happens after a successful commit, so a rolled-back sale is
                    // never recorded in the activity log.
                    transaction.Commit();
                    ActivityLog.Record("create", "sale", string.Format("Tạo đơn bán hàng \"{0}\" (tổng {1:N0}đ)", saleCode, grandTotal));
                    return new SaleResult { SaleId = saleId, SaleCode = saleCode, Total = grandTotal };
                }
                catch
                {
                    // Undoes every insert, delete and quantity change made so far, then rethrows
                    // the original exception to the caller.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        // ========================================================================
        // CANCEL SALE
        // ========================================================================
        public void CancelSale(string role, long saleId)
        {
            // Only managers may cancel. The check runs before any connection is opened.
            PermissionService.RequireManager(role);

            using (var connection = _connectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // The sale is read inside the transaction, so the status check and the stock
                    // restore work on the same state.
                    var sale = ReadSale(connection, transaction, saleId)
                        ?? throw new SaleNotFoundException();

                    // Cancelling twice would restore stock twice, so an already-cancelled sale is
                    // rejected.
                    if (sale.Status == "cancelled") throw new SaleAlreadyCancelledException();

                    var items = ReadSaleItems(connection, transaction, saleId);
                    var now = DateTime.Now;

                    // Every item gives back its full quantity. Parts are added back to stock,
                    // phones (and parts whose row is gone) are re-inserted from their snapshots,
                    // and services are skipped.
                    foreach (var item in items)
                    {
                        RestoreStockForItem(connection, transaction, item, item.Qty, now);
                    }

                    // The sale row and its item rows are kept; only the status changes to
                    // "cancelled". The list and count queries apply no status filter, so cancelled
                    // sales still appear in them.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "UPDATE sales SET status = @status WHERE id = @id;";
                        command.Parameters.AddWithValue("@status", "cancelled");
                        command.Parameters.AddWithValue("@id", saleId);
                        command.ExecuteNonQuery();
                    }

                    // Commits the stock restore and the status change together.
                    transaction.Commit();
                    ActivityLog.Record("delete", "sale", "Hủy đơn bán hàng \"" + sale.SaleCode + "\"");
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        // ========================================================================
        // UPDATE SALE
        // ========================================================================
        public SaleResult UpdateSale(string role, long saleId, SaleRequest request)
        {
            // Editing needs the manager role, and an empty cart is rejected just as in CreateSale.
            PermissionService.RequireManager(role);
            if (request.Lines == null || request.Lines.Count == 0) throw new EmptyCartException();

            using (var connection = _connectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // A cancelled sale cannot be edited, since its stock has already been given
                    // back.
                    var sale = ReadSale(connection, transaction, saleId) ?? throw new SaleNotFoundException();
                    if (sale.Status == "cancelled") throw new SaleAlreadyCancelledException();

                    var oldItems = ReadSaleItems(connection, transaction, saleId);
                    // Indexes the current items by row id, so a request line can refer to an
                    // existing item through SaleItemId.
                    var oldItemsById = new Dictionary<long, SaleItem>();
                    foreach (var i in oldItems) { oldItemsById[i.Id] = i; }

                    var resolved = new List<ResolvedLine>();
                    var keptIds = new HashSet<long>();
                    decimal subtotal = 0m;

                    foreach (var line in request.Lines)
                    {
                        ResolvedLine r;
                        // A line is "kept" only when its SaleItemId matches an item of this sale.
                        // An unknown SaleItemId falls through to the ProductId path, and a line
                        // with neither throws.
                        if (line.SaleItemId.HasValue && oldItemsById.TryGetValue(line.SaleItemId.Value, out var oldItem))
                        {
                            keptIds.Add(oldItem.Id);
                            r = ResolveKeptLine(connection, transaction, oldItem, line);
                        }
                        else if (line.ProductId.HasValue && line.ProductId.Value > 0)
                        {
                            // A line added during the edit goes through the same rules as in
                            // CreateSale, checked against stock as it stood before this edit.
                            r = ResolveNewLine(connection, transaction, line);
                        }
                        else throw new ArgumentException("Dữ liệu dòng hàng không hợp lệ.");

                        resolved.Add(r);
                        subtotal += r.Qty * r.SalePrice;
                    }

                    var discountAmount = PricingCalculator.ComputeDiscount(subtotal, request.DiscountType, request.DiscountValue);
                    var grandTotal = PricingCalculator.ComputeGrandTotal(subtotal, discountAmount);
                    var now = DateTime.Now;

                    // Old items the request no longer lists give their full quantity back, before
                    // any new line takes stock. A part removed here can therefore feed a new line
                    // for the same part.
                    foreach (var item in oldItems)
                    {
                        if (!keptIds.Contains(item.Id))
                            RestoreStockForItem(connection, transaction, item, item.Qty, now);
                    }

                    // All old item rows are deleted and every line is rewritten, so item ids
                    // change on each edit.
                    DeleteSaleItems(connection, transaction, saleId);

                    // Kept lines are rebuilt from their old snapshots and adjust stock only by the
                    // change in quantity. New lines take stock in full, as in CreateSale.
                    foreach (var r in resolved)
                    {
                        if (r.Kind == "kept") InsertKeptSaleItemAndAdjustStock(connection, transaction, saleId, r, now);
                        else InsertSaleItemAndAdjustStock(connection, transaction, saleId, r, now);
                    }

                    // Only the editable header fields change. sale_code, sold_at, status and
                    // created_at keep their original values.
                    UpdateSaleHeader(connection, transaction, saleId, request, subtotal, discountAmount, grandTotal);

                    transaction.Commit();
                    ActivityLog.Record("update", "sale", string.Format("Sửa đơn bán hàng \"{0}\" (tổng {1:N0}đ)", sale.SaleCode, grandTotal));
                    return new SaleResult { SaleId = saleId, SaleCode = sale.SaleCode, Total = grandTotal };
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs without a transaction. Returns null when no sale has this id.
        /// </summary>
        public Sale? GetById(long saleId)
        {
            using (var connection = _connectionFactory.OpenConnection())
                return ReadSale(connection, null, saleId);
        }

        /// <summary>
        /// Returns an empty list for an unknown sale id or a sale with no items.
        /// </summary>
        public List<SaleItem> GetItems(long saleId)
        {
            using (var connection = _connectionFactory.OpenConnection())
                return ReadSaleItems(connection, null, saleId);
        }

        /// <summary>
        /// Pages are 1-based, ordered newest sold_at first. The filters are exactly those Count
        /// applies, so the two always agree on totals.
        /// </summary>
        public List<Sale> ListPaginated(int page, int pageSize = PageSize, string? search = null,
            string? period = null, string? paymentMethod = null,
            string? dateFrom = null, string? dateTo = null, long? sellerId = null, string? type = null)
        {
            var (whereClause, filterParams) = BuildOrderFilter(search, period, paymentMethod, dateFrom, dateTo, sellerId, type);

            var list = new List<Sale>();
            using (var conn = _connectionFactory.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Uses the same JoinClause as Count, because the search condition refers to
                // sellers.name and customers.name.
                cmd.CommandText = "SELECT sales.* FROM sales" + JoinClause + whereClause + " ORDER BY sold_at DESC LIMIT @pageSize OFFSET @offset;";
                foreach (var kv in filterParams) cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                cmd.Parameters.AddWithValue("@pageSize", pageSize);
                // Offset is (page - 1) × pageSize, for example page 3 of 20 skips 40 rows. Page 1
                // starts at 0.
                cmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(MapSaleRow(r));
            }
            return list;
        }

        /// <summary>
        /// Uses the same filter builder as ListPaginated, so the row count matches the number of
        /// rows that paging can reach.
        /// </summary>
        public int Count(string? search = null, string? period = null, string? paymentMethod = null,
            string? dateFrom = null, string? dateTo = null, long? sellerId = null, string? type = null)
        {
            var (whereClause, filterParams) = BuildOrderFilter(search, period, paymentMethod, dateFrom, dateTo, sellerId, type);

            using (var conn = _connectionFactory.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sales" + JoinClause + whereClause + ";";
                foreach (var kv in filterParams) cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts every sale linked to the customer, cancelled ones included, since no status
        /// condition is applied.
        /// </summary>
        public int CountByCustomer(long customerId)
        {
            using (var conn = _connectionFactory.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sales WHERE customer_id = @customerId;";
                cmd.Parameters.AddWithValue("@customerId", customerId);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Builds a parameterised WHERE clause joined with AND, plus its parameter values. With no
        /// usable filter it returns an empty clause and no parameters.
        /// </summary>
        private static (string whereClause, Dictionary<string, object> parameters) BuildOrderFilter(
            string? search, string? period, string? paymentMethod,
            string? dateFrom = null, string? dateTo = null, long? sellerId = null, string? type = null)
        {
            var conditions = new List<string>();
            var parameters = new Dictionary<string, object>();

            // Search matches substrings of the sale code, seller name or customer name. One
            // trimmed value is wrapped in % and bound once, then reused for all three comparisons.
            if (!string.IsNullOrWhiteSpace(search))
            {
                conditions.Add("(sale_code LIKE @search OR sellers.name LIKE @search OR customers.name LIKE @search)");
                parameters["@search"] = "%" + search.Trim() + "%";
            }

            // Each period gives an inclusive lower bound and an exclusive upper bound at midnight.
            // Leaving a bound null means that side is open. An unknown period adds no condition.
            if (!string.IsNullOrWhiteSpace(period))
            {
                DateTime? from = null, to = null;
                var now = DateTime.Today;
                // All bounds start from today at 00:00, so the ranges cover whole days.
                switch (period)
                {
                    // From today 00:00 with no upper bound, so sales dated in the future also
                    // match.
                    case "today": from = now; break;
                    // From yesterday 00:00 up to, but not including, today 00:00.
                    case "yesterday": from = now.AddDays(-1); to = now; break;
                    case "week":
                    {
                        // Counts days back to Monday: Monday gives 0, Wednesday (3) gives (3 + 6)
                        // % 7 = 2, Sunday (0) gives 6.
                        var diff = ((int)now.DayOfWeek + 6) % 7;
                        from = now.AddDays(-diff);
                        break;
                    }
                    // From the first day of the current month, with no upper bound.
                    case "month": from = new DateTime(now.Year, now.Month, 1); break;
                    // From the first of last month up to the first of this month. In January this
                    // is 1 December to 1 January, because AddMonths crosses the year.
                    case "last_month":
                        var firstDayThisMonth = new DateTime(now.Year, now.Month, 1);
                        var firstDayLastMonth = firstDayThisMonth.AddMonths(-1);
                        from = firstDayLastMonth;
                        to = firstDayLastMonth.AddMonths(1);
                        break;
                    case "quarter":
                    {
                        // Finds the first month of the quarter, for example August: 8 - (7 % 3) =
                        // 7, so 1 July. Months 1, 4, 7 and 10 map to themselves.
                        var q = now.Month - (now.Month - 1) % 3;
                        from = new DateTime(now.Year, q, 1);
                        break;
                    }
                    // The previous full quarter. If today is 15 August, that is 1 April up to 1
                    // July. In January it starts on 1 October of the previous year.
                    case "last_quarter":
                    {
                        var q = now.Month - (now.Month - 1) % 3;
                        var firstDayThisQuarter = new DateTime(now.Year, q, 1);
                        from = firstDayThisQuarter.AddMonths(-3);
                        to = firstDayThisQuarter;
                        break;
                    }
                    // Dates must be exactly yyyy-MM-dd. A missing or malformed date just leaves
                    // that bound open rather than throwing.
                    case "custom":
                        if (DateTime.TryParseExact(dateFrom, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var cf))
                            from = cf;
                        // One day is added so the end date counts as a whole day: 2024-03-10
                        // becomes sold_at < 2024-03-11 00:00:00.
                        if (DateTime.TryParseExact(dateTo, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var ct))
                            to = ct.AddDays(1);
                        break;
                }
                // Bounds are bound as text in DateFormat so that they compare correctly with the
                // sold_at text stored in that same form.
                if (from.HasValue)
                {
                    conditions.Add("sold_at >= @periodFrom");
                    parameters["@periodFrom"] = from.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                if (to.HasValue)
                {
                    conditions.Add("sold_at < @periodTo");
                    parameters["@periodTo"] = to.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            // payment_methods is stored as a comma-joined list, so a substring match finds a
            // method anywhere in it.
            if (!string.IsNullOrWhiteSpace(paymentMethod))
            {
                conditions.Add("payment_methods LIKE @paymentMethod");
                parameters["@paymentMethod"] = "%" + paymentMethod + "%";
            }

            // A zero or negative seller id is treated as no filter.
            if (sellerId.HasValue && sellerId.Value > 0)
            {
                conditions.Add("sales.seller_id = @sellerId");
                parameters["@sellerId"] = sellerId.Value;
            }
            if (!string.IsNullOrWhiteSpace(type))
            {
                // Keeps sales that have at least one item of the given product type. Any other
                // value is ignored rather than rejected.
                if (type == "phone" || type == "part" || type == "service")
                {
                    conditions.Add("EXISTS (SELECT 1 FROM sale_items si2 WHERE si2.sale_id = sales.id AND si2.product_type = @type)");
                    parameters["@type"] = type;
                }
            }

            // Returns an empty string when there are no conditions. Callers concatenate the result
            // straight after the FROM clause.
            var whereClause = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
            return (whereClause, parameters);
        }

        // ========================================================================
        // HELPERS
        // ========================================================================
        private static void ValidateImeiIfPresent(string imei, string productName)
        {
            // An empty or null IMEI is allowed. Any other value must match ImeiPattern or the
            // product's name is reported in the exception.
            if (!string.IsNullOrEmpty(imei) && !ImeiPattern.IsMatch(imei))
                throw new InvalidImeiException(productName);
        }

        /// <summary>
        /// The validated form of one cart line. Kind is "new" (Product is set) or "kept" (OldItem
        /// and OldQty are set); the insert step picks its path by Kind.
        /// </summary>
        private sealed class ResolvedLine
        {
            public string Kind = null!;
            public Product? Product;
            public SaleItem? OldItem;
            public int OldQty;
            public int Qty;
            public decimal CostPrice;
            public decimal SalePrice;
            public string Imei = null!;
            public int? WarrantyMonths;
            public string Note = null!;
        }

        /// <summary>
        /// Throws when the product row does not exist, for example a phone already sold and
        /// deleted. Otherwise it returns the line with per-type rules applied.
        /// </summary>
        private ResolvedLine ResolveNewLine(SQLiteConnection connection, SQLiteTransaction transaction, SaleLineInput line)
        {
            var product = ReadProduct(connection, transaction, line.ProductId!.Value);
            if (product == null) throw new ProductMissingException("");

            // A quantity of zero or below counts as 1.
            var qty = Math.Max(1, line.Qty);
            var cost = product.CostPrice ?? 0m;

            // Each phone row is a single unit, so the requested quantity is ignored.
            if (product.Type == "phone")
            {
                qty = 1;
            }
            else if (product.Type == "part")
            {
                if (qty > product.Quantity)
                    throw new ExceedsStockException(product.Name, product.Quantity, product.Id);
            }
            else
            {
                // Only services, or any type other than phone and part, take a cost override from
                // the line; otherwise cost is the product's cost price, or 0 when it has none.
                cost = line.CostPriceOverride ?? cost;
            }

            // Only service lines take an IMEI from the request. Phone lines get the product's own
            // IMEI later, in InsertSaleItemAndAdjustStock.
            var imei = product.Type == "service" ? (line.Imei ?? "") : "";
            ValidateImeiIfPresent(imei, product.Name);

            int? warranty = null;
            var note = "";
            if (product.Type == "service")
            {
                // A negative warranty becomes 0, and a null warranty stays null. Non-service lines
                // get no warranty and an empty note.
                warranty = line.WarrantyMonths == null ? (int?)null : Math.Max(0, line.WarrantyMonths.Value);
                note = line.Note ?? "";
            }

            return new ResolvedLine
            {
                Kind = "new",
                Product = product,
                Qty = qty,
                CostPrice = cost,
                SalePrice = Math.Max(0, line.SalePrice),
                Imei = imei,
                WarrantyMonths = warranty,
                Note = note
            };
        }

        /// <summary>
        /// Rebuilds a line from the item's stored snapshot, not from the live product. Price,
        /// quantity and the service fields can change, while name, type and product id stay as
        /// first sold.
        /// </summary>
        private ResolvedLine ResolveKeptLine(SQLiteConnection connection, SQLiteTransaction transaction, SaleItem oldItem, SaleLineInput line)
        {
            var qty = Math.Max(1, line.Qty);
            var cost = oldItem.CostPriceSnapshot;

            // The per-type rules follow the snapshot type, because the product row may no longer
            // exist.
            if (oldItem.ProductType == "phone")
            {
                qty = 1;
            }
            else if (oldItem.ProductType == "part")
            {
                // Only an increase needs stock. If the old qty was 2 and the new qty is 5, the
                // extra 3 must be in stock. A decrease gives units back later.
                if (qty > oldItem.Qty)
                {
                    var extra = qty - oldItem.Qty;
                    var stock = oldItem.ProductIdSnapshot == null ? null
                        : ReadProductQuantity(connection, transaction, oldItem.ProductIdSnapshot.Value);
                    // If the product row is gone, an increase is rejected: stock is reported as 0.
                    if (stock == null || extra > stock.Value)
                        throw new ExceedsStockException(oldItem.NameSnapshot, stock ?? 0, oldItem.ProductIdSnapshot ?? 0L);
                }
            }
            else if (oldItem.ProductType == "service")
            {
                cost = line.CostPriceOverride ?? cost;
            }

            // Phones and services may take a new IMEI from the line. Parts always keep the IMEI
            // from the snapshot, which is not validated again.
            var hasImei = oldItem.ProductType == "phone" || oldItem.ProductType == "service";
            // A null IMEI on the line means "leave unchanged", and the old snapshot value is kept.
            var imei = (hasImei && line.Imei != null)
                ? line.Imei
                : oldItem.ImeiSnapshot;
            if (hasImei) ValidateImeiIfPresent(imei ?? "", oldItem.NameSnapshot);

            // For services the request replaces warranty and note outright, so a null warranty
            // clears it. Other types keep their snapshot values.
            int? warranty = oldItem.WarrantyMonthsSnapshot;
            string? note = oldItem.NoteSnapshot;
            if (oldItem.ProductType == "service")
            {
                warranty = line.WarrantyMonths == null ? (int?)null : Math.Max(0, line.WarrantyMonths.Value);
                note = line.Note ?? "";
            }

            return new ResolvedLine
            {
                Kind = "kept",
                OldItem = oldItem,
                OldQty = oldItem.Qty,
                Qty = qty,
                CostPrice = cost,
                SalePrice = Math.Max(0, line.SalePrice),
                Imei = imei,
                WarrantyMonths = warranty,
                Note = note
            };
        }

        /// <summary>
        /// Writes the item row for a new line, with a fresh meta text and JSON snapshot of the
        /// product, then takes its stock.
        /// </summary>
        private void InsertSaleItemAndAdjustStock(
            SQLiteConnection connection, SQLiteTransaction transaction,
            long saleId, ResolvedLine r, DateTime now)
        {
            var p = r.Product!;
            // A service line uses the IMEI typed on the line when there is one, else the
            // product's. Other types always record the product's IMEI.
            var imei = (p.Type == "service") ? (!string.IsNullOrEmpty(r.Imei) ? r.Imei : p.Imei) : p.Imei;
            InsertSaleItem(connection, transaction, saleId,
                p.Id, p.Type, p.Name, imei, BuildMetaSnapshot(p), BuildProductSnapshotJson(p),
                p.Type == "service" ? (p.ServiceKind ?? "dich_vu") : null,
                r.WarrantyMonths, r.Note, r.Qty, r.CostPrice, r.SalePrice);

            // Selling a phone removes its product row. The JSON snapshot in the item row is what
            // lets a cancel or edit re-insert it later.
            if (p.Type == "phone")
                DeleteProduct(connection, transaction, p.Id);
            else if (p.Type == "part")
            {
                // Checked again against the stock as it stands now, so several lines of the same
                // part cannot together take more units than exist. Clamped at 0.
                var stock = ReadProductQuantity(connection, transaction, p.Id) ?? 0;
                if (r.Qty > stock) throw new ExceedsStockException(p.Name, stock, p.Id);
                var newQty = Math.Max(0, stock - r.Qty);
                UpdateProductQuantity(connection, transaction, p.Id, newQty, now);
            }
        }

        /// <summary>
        /// Writes a kept line back under the new item row, reusing the old snapshots, and adjusts
        /// stock only by the change in quantity.
        /// </summary>
        private void InsertKeptSaleItemAndAdjustStock(
            SQLiteConnection connection, SQLiteTransaction transaction,
            long saleId, ResolvedLine r, DateTime now)
        {
            var old = r.OldItem!;
            InsertSaleItem(connection, transaction, saleId,
                old.ProductIdSnapshot, old.ProductType, old.NameSnapshot,
                r.Imei, old.MetaSnapshot, old.ProductSnapshotJson, old.ServiceKindSnapshot,
                r.WarrantyMonths, r.Note, r.Qty, r.CostPrice, r.SalePrice);

            // Phones and services never change stock here; a kept phone is still counted as sold.
            if (old.ProductType == "part" && r.Qty != r.OldQty)
            {
                // Adjust stock for part quantity change
                if (old.ProductIdSnapshot is long pid)
                {
                    var extra = r.Qty - r.OldQty;
                    var stock = ReadProductQuantity(connection, transaction, pid);
                    // If the part's product row is gone, no stock is adjusted. Another line of
                    // the same part may already have taken the stock the increase needs.
                    if (stock != null)
                    {
                        if (extra > stock.Value) throw new ExceedsStockException(old.NameSnapshot, stock.Value, pid);
                        var newQty = Math.Max(0, stock.Value - extra);
                        UpdateProductQuantity(connection, transaction, pid, newQty, now);
                    }
                }
            }
        }

        /// <summary>
        /// Gives back stock for an item that is cancelled or removed in an edit. qtyToRestore is
        /// how many units to return.
        /// </summary>
        private void RestoreStockForItem(
            SQLiteConnection connection, SQLiteTransaction transaction,
            SaleItem item, int qtyToRestore, DateTime now)
        {
            // Service items have nothing to return.
            if (item.ProductType == "service") return; // Services don't track stock

            // A part whose product row still exists simply gets its quantity back. For example,
            // stock 4 plus 3 restored gives 7.
            if (item.ProductType == "part" && item.ProductIdSnapshot is long pid)
            {
                var product = ReadProduct(connection, transaction, pid);
                if (product != null)
                {
                    // This adds to whatever stock exists now, not to the quantity at the time of
                    // the sale.
                    var newQty = product.Quantity + qtyToRestore;
                    UpdateProductQuantity(connection, transaction, product.Id, newQty, now);
                    return;
                }
            }

            // Phone (or deleted part) restoration: re-insert from snapshot
            if (string.IsNullOrEmpty(item.ProductSnapshotJson)) return;
            // Re-creates the product from the JSON stored when it was sold. With no stored JSON
            // the item is silently not restored.
            var snapshot = JsonConvert.DeserializeObject<Product>(item.ProductSnapshotJson);
            // The re-inserted row gets a new id, not the one in the snapshot. SKU falls back to
            // the item name, and cost comes from the item's cost snapshot rather than the JSON.
            var p = new Product
            {
                Sku = snapshot?.Sku ?? item.NameSnapshot,
                Type = item.ProductType,
                Name = item.NameSnapshot,
                Capacity = snapshot?.Capacity,
                Color = snapshot?.Color,
                ConditionStatus = snapshot?.ConditionStatus,
                SpecNote = snapshot?.SpecNote,
                Imei = item.ImeiSnapshot,
                ModelGeneration = snapshot?.ModelGeneration,
                ServiceKind = snapshot?.ServiceKind,
                CostPrice = item.CostPriceSnapshot,
                SalePrice = snapshot?.SalePrice,
                SupplierId = snapshot?.SupplierId,
                Quantity = item.ProductType == "part" ? qtyToRestore : 1,
                CreatedAt = now,
                UpdatedAt = now
            };
            InsertProduct(connection, transaction, p);
        }

        /// <summary>
        /// Builds the short description stored with each item. For a phone it joins capacity,
        /// color, a condition label and the IMEI with " · ", skipping empty capacity or color.
        /// </summary>
        private static string BuildMetaSnapshot(Product p)
        {
            if (p.Type == "phone")
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(p.Capacity)) parts.Add(p.Capacity!);
                if (!string.IsNullOrEmpty(p.Color)) parts.Add(p.Color!);
                // A condition of exactly "old" selects the first label; any other value, null
                // included, selects the second.
                parts.Add(p.ConditionStatus == "old" ? "Cũ" : "Mới");
                if (!string.IsNullOrEmpty(p.Imei)) parts.Add("IMEI " + p.Imei);
                return string.Join(" · ", parts);
            }
            // Non-phone items use the product's spec note, or an empty string.
            return p.SpecNote ?? "";
        }

        /// <summary>
        /// Serializes the whole product with Newtonsoft.Json. RestoreStockForItem reads it back
        /// into a Product.
        /// </summary>
        private static string BuildProductSnapshotJson(Product p)
        {
            return JsonConvert.SerializeObject(p);
        }

        // ========================================================================
        // SQL HELPERS
        // ========================================================================
        private string GenerateSaleCode(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            // Codes are "DB" followed by six zero-padded digits, for example 4271 becomes
            // "DB004271", which allows a million values.
            string? code = null;
            // Each attempt draws a new random code and checks it against existing sales within the
            // current transaction.
            for (int attempt = 0; attempt < 20; attempt++) // Should rarely need retry
            {
                code = "DB" + Random.Next(0, 1000000).ToString("D6");
                using (var c = connection.CreateCommand())
                {
                    c.Transaction = transaction;
                    c.CommandText = "SELECT COUNT(*) FROM sales WHERE sale_code = @code;";
                    c.Parameters.AddWithValue("@code", code);
                    // Returns the first code that no sale already has.
                    if (Convert.ToInt64(c.ExecuteScalar()) == 0) return code;
                }
            }
            // Reached only when all 20 attempts hit codes that are already in use; it returns the
            // last code drawn.
            return code!;
        }

        /// <summary>
        /// Inserts the header with status "completed" and returns the new row id through
        /// last_insert_rowid() in the same command.
        /// </summary>
        private static long InsertSale(
            SQLiteConnection connection, SQLiteTransaction transaction,
            string saleCode, SaleRequest request,
            decimal subtotal, decimal discountAmount, decimal grandTotal,
            DateTime soldAt, DateTime now)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "INSERT INTO sales (" +
                    "sale_code, seller_id, customer_id, sold_at, payment_methods, note, " +
                    "subtotal, discount_type, discount_value, discount_amount, total, status, " +
                    "created_at) VALUES (" +
                    "@saleCode, @sellerId, @customerId, @soldAt, @paymentMethods, @note, " +
                    "@subtotal, @discountType, @discountValue, @discountAmount, @total, @status, " +
                    "@createdAt); SELECT last_insert_rowid();";
                c.Parameters.AddWithValue("@saleCode", saleCode);
                c.Parameters.AddWithValue("@sellerId", (object?)request.SellerId ?? DBNull.Value);
                c.Parameters.AddWithValue("@customerId", (object?)request.CustomerId ?? DBNull.Value);
                c.Parameters.AddWithValue("@soldAt", soldAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
                // A null list of payment methods is stored as "cash". An empty list is stored as
                // an empty string.
                c.Parameters.AddWithValue("@paymentMethods", string.Join(",", request.PaymentMethods ?? new List<string> { "cash" }));
                c.Parameters.AddWithValue("@note", (object?)request.Note ?? DBNull.Value);
                c.Parameters.AddWithValue("@subtotal", subtotal);
                c.Parameters.AddWithValue("@discountType", (object?)request.DiscountType ?? DBNull.Value);
                c.Parameters.AddWithValue("@discountValue", request.DiscountValue);
                c.Parameters.AddWithValue("@discountAmount", discountAmount);
                c.Parameters.AddWithValue("@total", grandTotal);
                c.Parameters.AddWithValue("@status", "completed");
                c.Parameters.AddWithValue("@createdAt", now.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
                // ExecuteScalar returns the result of the trailing SELECT, which is the id just
                // inserted.
                return Convert.ToInt64(c.ExecuteScalar());
            }
        }

        /// <summary>
        /// Overwrites the editable header fields with the request's values. A null field in the
        /// request clears the stored value instead of keeping it.
        /// </summary>
        private static void UpdateSaleHeader(
            SQLiteConnection connection, SQLiteTransaction transaction, long saleId,
            SaleRequest request, decimal subtotal, decimal discountAmount, decimal grandTotal)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "UPDATE sales SET seller_id = @sellerId, customer_id = @customerId, " +
                    "payment_methods = @paymentMethods, note = @note, subtotal = @subtotal, " +
                    "discount_type = @discountType, discount_value = @discountValue, " +
                    "discount_amount = @discountAmount, total = @total WHERE id = @id;";
                c.Parameters.AddWithValue("@sellerId", (object?)request.SellerId ?? DBNull.Value);
                c.Parameters.AddWithValue("@customerId", (object?)request.CustomerId ?? DBNull.Value);
                c.Parameters.AddWithValue("@paymentMethods", string.Join(",", request.PaymentMethods ?? new List<string> { "cash" }));
                c.Parameters.AddWithValue("@note", (object?)request.Note ?? DBNull.Value);
                c.Parameters.AddWithValue("@subtotal", subtotal);
                c.Parameters.AddWithValue("@discountType", (object?)request.DiscountType ?? DBNull.Value);
                c.Parameters.AddWithValue("@discountValue", request.DiscountValue);
                c.Parameters.AddWithValue("@discountAmount", discountAmount);
                c.Parameters.AddWithValue("@total", grandTotal);
                c.Parameters.AddWithValue("@id", saleId);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one item row. Every nullable argument is stored as NULL when it is null.
        /// </summary>
        private static void InsertSaleItem(
            SQLiteConnection connection, SQLiteTransaction transaction,
            long saleId, long? productIdSnapshot, string productType,
            string nameSnapshot, string? imeiSnapshot, string? metaSnapshot,
            string? productSnapshotJson, string? serviceKindSnapshot,
            int? warrantyMonthsSnapshot, string? noteSnapshot,
            int qty, decimal costPrice, decimal salePrice)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "INSERT INTO sale_items (" +
                    "sale_id, product_id_snapshot, product_type, name_snapshot, imei_snapshot, " +
                    "meta_snapshot, product_snapshot_json, service_kind_snapshot, " +
                    "warranty_months_snapshot, note_snapshot, qty, cost_price_snapshot, sale_price_snapshot" +
                    ") VALUES (" +
                    "@saleId, @productId, @productType, @name, @imei, @meta, @snapshotJson, " +
                    "@serviceKind, @warrantyMonths, @note, @qty, @costPrice, @salePrice);";
                c.Parameters.AddWithValue("@saleId", saleId);
                c.Parameters.AddWithValue("@productId", (object?)productIdSnapshot ?? DBNull.Value);
                c.Parameters.AddWithValue("@productType", productType);
                c.Parameters.AddWithValue("@name", nameSnapshot);
                c.Parameters.AddWithValue("@imei", (object?)imeiSnapshot ?? DBNull.Value);
                c.Parameters.AddWithValue("@meta", (object?)metaSnapshot ?? DBNull.Value);
                c.Parameters.AddWithValue("@snapshotJson", (object?)productSnapshotJson ?? DBNull.Value);
                c.Parameters.AddWithValue("@serviceKind", (object?)serviceKindSnapshot ?? DBNull.Value);
                c.Parameters.AddWithValue("@warrantyMonths", (object?)warrantyMonthsSnapshot ?? DBNull.Value);
                // The note is also stored as NULL when it is an empty string, not only when it is
                // null.
                c.Parameters.AddWithValue("@note", !string.IsNullOrEmpty(noteSnapshot) ? (object)noteSnapshot : DBNull.Value);
                c.Parameters.AddWithValue("@qty", qty);
                c.Parameters.AddWithValue("@costPrice", costPrice);
                c.Parameters.AddWithValue("@salePrice", salePrice);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes all items of the sale. UpdateSale calls this after the stock restore, and then
        /// re-inserts every line.
        /// </summary>
        private static void DeleteSaleItems(SQLiteConnection connection, SQLiteTransaction transaction, long saleId)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "DELETE FROM sale_items WHERE sale_id = @saleId;";
                c.Parameters.AddWithValue("@saleId", saleId);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no product has this id, for example a phone already sold and deleted.
        /// </summary>
        private static Product? ReadProduct(SQLiteConnection connection, SQLiteTransaction transaction, long id)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "SELECT * FROM products WHERE id = @id;";
                c.Parameters.AddWithValue("@id", id);
                using (var r = c.ExecuteReader())
                    return r.Read() ? MapProductRow(r) : null;
            }
        }

        /// <summary>
        /// Reads only the quantity column. Callers use a null result to mean the product row no
        /// longer exists.
        /// </summary>
        private static int? ReadProductQuantity(SQLiteConnection connection, SQLiteTransaction transaction, long id)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "SELECT quantity FROM products WHERE id = @id;";
                c.Parameters.AddWithValue("@id", id);
                var v = c.ExecuteScalar();
                // ExecuteScalar yields null when no row matches, which is passed on as null rather
                // than 0.
                return v == null ? (int?)null : Convert.ToInt32(v);
            }
        }

        /// <summary>
        /// Called only when a phone is sold.
        /// </summary>
        private static void DeleteProduct(SQLiteConnection connection, SQLiteTransaction transaction, long id)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "DELETE FROM products WHERE id = @id;";
                c.Parameters.AddWithValue("@id", id);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets an absolute quantity and stamps updated_at. Callers compute the new value from a
        /// fresh read within the same transaction.
        /// </summary>
        private static void UpdateProductQuantity(SQLiteConnection connection, SQLiteTransaction transaction, long id, int quantity, DateTime now)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "UPDATE products SET quantity = @quantity, updated_at = @updatedAt WHERE id = @id;";
                c.Parameters.AddWithValue("@quantity", quantity);
                c.Parameters.AddWithValue("@updatedAt", now.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
                c.Parameters.AddWithValue("@id", id);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used only to re-insert a product from a sale snapshot. Returns the new row id.
        /// </summary>
        private static long InsertProduct(SQLiteConnection connection, SQLiteTransaction transaction, Product product)
        {
            using (var c = connection.CreateCommand())
            {
                c.Transaction = transaction;
                c.CommandText = "INSERT INTO products (" +
                    "sku, type, name, capacity, color, condition_status, spec_note, imei, " +
                    "model_generation, service_kind, cost_price, sale_price, supplier_id, quantity, " +
                    "created_at, updated_at) VALUES (" +
                    "@sku, @type, @name, @capacity, @color, @conditionStatus, @specNote, @imei, " +
                    "@modelGeneration, @serviceKind, @costPrice, @salePrice, @supplierId, @quantity, " +
                    "@createdAt, @updatedAt); SELECT last_insert_rowid();";
                // Nullable columns are bound as NULL when the property is null; type and name are
                // bound as they are.
                c.Parameters.AddWithValue("@sku", (object?)product.Sku ?? DBNull.Value);
                c.Parameters.AddWithValue("@type", product.Type);
                c.Parameters.AddWithValue("@name", product.Name);
                c.Parameters.AddWithValue("@capacity", (object?)product.Capacity ?? DBNull.Value);
                c.Parameters.AddWithValue("@color", (object?)product.Color ?? DBNull.Value);
                c.Parameters.AddWithValue("@conditionStatus", (object?)product.ConditionStatus ?? DBNull.Value);
                c.Parameters.AddWithValue("@specNote", (object?)product.SpecNote ?? DBNull.Value);
                c.Parameters.AddWithValue("@imei", (object?)product.Imei ?? DBNull.Value);
                c.Parameters.AddWithValue("@modelGeneration", (object?)product.ModelGeneration ?? DBNull.Value);
                c.Parameters.AddWithValue("@serviceKind", (object?)product.ServiceKind ?? DBNull.Value);
                c.Parameters.AddWithValue("@costPrice", (object?)product.CostPrice ?? DBNull.Value);
                c.Parameters.AddWithValue("@salePrice", (object?)product.SalePrice ?? DBNull.Value);
                c.Parameters.AddWithValue("@supplierId", (object?)product.SupplierId ?? DBNull.Value);
                c.Parameters.AddWithValue("@quantity", product.Quantity);
                c.Parameters.AddWithValue("@createdAt", product.CreatedAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
                c.Parameters.AddWithValue("@updatedAt", product.UpdatedAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
                return Convert.ToInt64(c.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads one sale within the given transaction if there is one. GetById passes null and
        /// reads outside any transaction.
        /// </summary>
        private static Sale? ReadSale(SQLiteConnection connection, SQLiteTransaction? transaction, long id)
        {
            using (var c = connection.CreateCommand())
            {
                // Write paths pass their transaction, so reads see their own uncommitted changes.
                if (transaction != null) c.Transaction = transaction;
                c.CommandText = "SELECT * FROM sales WHERE id = @id;";
                c.Parameters.AddWithValue("@id", id);
                using (var r = c.ExecuteReader())
                    return r.Read() ? MapSaleRow(r) : null;
            }
        }

        /// <summary>
        /// Returns item rows in whatever order SQLite yields them, since the query has no ORDER BY.
        /// </summary>
        private static List<SaleItem> ReadSaleItems(SQLiteConnection connection, SQLiteTransaction? transaction, long saleId)
        {
            var list = new List<SaleItem>();
            using (var c = connection.CreateCommand())
            {
                if (transaction != null) c.Transaction = transaction;
                c.CommandText = "SELECT * FROM sale_items WHERE sale_id = @saleId;";
                c.Parameters.AddWithValue("@saleId", saleId);
                using (var r = c.ExecuteReader())
                    while (r.Read()) list.Add(MapSaleItemRow(r));
            }
            return list;
        }

        /// <summary>
        /// Text columns that may be NULL come back as null through 'as string'. Timestamps must be
        /// in DateFormat or ParseExact throws.
        /// </summary>
        private static Product MapProductRow(SQLiteDataReader reader)
        {
            // type, name and quantity are read without NULL checks, so a NULL in those columns
            // throws here.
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
                CostPrice = reader["cost_price"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(reader["cost_price"]),
                SalePrice = reader["sale_price"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(reader["sale_price"]),
                SupplierId = reader["supplier_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(reader["supplier_id"]),
                Quantity = Convert.ToInt32(reader["quantity"]),
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.ParseExact((string)reader["updated_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Maps a sales row. payment_methods is split on commas, and a NULL or empty value gives an
        /// empty list.
        /// </summary>
        private static Sale MapSaleRow(SQLiteDataReader reader)
        {
            // Read once so that both the empty check and the split use the same value.
            var methodStr = reader["payment_methods"] as string;
            return new Sale
            {
                Id = Convert.ToInt64(reader["id"]),
                SaleCode = (string)reader["sale_code"],
                SellerId = reader["seller_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(reader["seller_id"]),
                CustomerId = reader["customer_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(reader["customer_id"]),
                SoldAt = DateTime.ParseExact((string)reader["sold_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture),
                PaymentMethods = string.IsNullOrEmpty(methodStr) ? new List<string>() : methodStr.Split(',').ToList(),
                Note = reader["note"] as string,
                Subtotal = Convert.ToDecimal(reader["subtotal"]),
                DiscountType = reader["discount_type"] as string,
                DiscountValue = reader["discount_value"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["discount_value"]),
                DiscountAmount = Convert.ToDecimal(reader["discount_amount"]),
                Total = Convert.ToDecimal(reader["total"]),
                Status = (string)reader["status"],
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Maps an item row. A NULL cost or sale price snapshot is read as 0, and a NULL product id
        /// or warranty stays null.
        /// </summary>
        private static SaleItem MapSaleItemRow(SQLiteDataReader reader)
        {
            return new SaleItem
            {
                Id = Convert.ToInt64(reader["id"]),
                SaleId = Convert.ToInt64(reader["sale_id"]),
                ProductIdSnapshot = reader["product_id_snapshot"] == DBNull.Value ? (long?)null : Convert.ToInt64(reader["product_id_snapshot"]),
                ProductType = (string)reader["product_type"],
                NameSnapshot = (string)reader["name_snapshot"],
                ImeiSnapshot = reader["imei_snapshot"] as string,
                MetaSnapshot = reader["meta_snapshot"] as string,
                ProductSnapshotJson = reader["product_snapshot_json"] as string,
                ServiceKindSnapshot = reader["service_kind_snapshot"] as string,
                WarrantyMonthsSnapshot = reader["warranty_months_snapshot"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["warranty_months_snapshot"]),
                NoteSnapshot = reader["note_snapshot"] as string,
                Qty = Convert.ToInt32(reader["qty"]),
                CostPriceSnapshot = reader["cost_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["cost_price_snapshot"]),
                SalePriceSnapshot = reader["sale_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["sale_price_snapshot"])
            };
        }
    }
}
