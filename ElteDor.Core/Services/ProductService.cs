/*
 * Wraps a product repository with the rules for listing, searching, creating, editing, restocking
 * and deleting phones, parts and services. The filtered list, count and stats calls all run the
 * same BuildFilter, which turns search text, type, stock and a date period into a condition string
 * plus named parameters for the repository. Writes go through UpsertProduct: a matching Id and
 * type edits the stored record in place, otherwise phones are matched by IMEI and overwritten,
 * while parts and services need a name unique within their type. Each successful write records an
 * activity log entry, and new records get a random prefixed SKU.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class ProductService
    {
        private readonly ProductRepository _repository;
        /// <summary>
        /// Period bounds are formatted with this pattern under the invariant culture, so the
        /// created_at comparisons get the same text whatever the machine locale.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public ProductService(ProductRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The manager check runs before any query, filters come from BuildFilter, and rows are
        /// ordered newest first; page and pageSize pass to the repository unchanged.
        /// </summary>
        public List<Product> ListPaginated(string role, int page, int pageSize, string search = null, string typeFilter = null, string stockFilter = null, string periodFilter = null, string dateFrom = null, string dateTo = null)
        {
            PermissionService.RequireManager(role);
            var (where, parameters) = BuildFilter(search, typeFilter, stockFilter, periodFilter, dateFrom, dateTo);
            return _repository.ListPaginated(page, pageSize, where, parameters, "created_at DESC");
        }

        /// <summary>
        /// Uses the same filter builder with the same arguments as ListPaginated, so the total
        /// matches the rows that paging walks through.
        /// </summary>
        public int Count(string role, string search = null, string typeFilter = null, string stockFilter = null, string periodFilter = null, string dateFrom = null, string dateTo = null)
        {
            PermissionService.RequireManager(role);
            var (where, parameters) = BuildFilter(search, typeFilter, stockFilter, periodFilter, dateFrom, dateTo);
            return _repository.Count(where, parameters);
        }

        /// <summary>
        /// The filter is passed without page or size, so the stats cover the whole filtered set
        /// rather than one page.
        /// </summary>
        public InventoryStats GetInventoryStats(string role, string search = null, string typeFilter = null, string stockFilter = null, string periodFilter = null, string dateFrom = null, string dateTo = null)
        {
            PermissionService.RequireManager(role);
            var (where, parameters) = BuildFilter(search, typeFilter, stockFilter, periodFilter, dateFrom, dateTo);
            return _repository.GetInventoryStats(where, parameters);
        }

        /// <summary>
        /// Tìm kiếm nhanh đưa vào giỏ bán hàng. Ẩn các linh kiện hết hàng.
        /// </summary>
        public List<Product> SearchAvailableForSale(string search, int limit = 20)
        {
            // Only search text is applied; BuildFilter returns null for both parts when the search
            // is blank, which is why parameters may need creating before the part-type value is
            // added.
            var (where, parameters) = BuildFilter(search, null);
            // Parts appear only with quantity above zero, while phones and services pass whatever
            // their quantity; this condition is ANDed onto any search condition or used alone.
            const string posVisibility = "(type != @partType OR quantity > 0)";
            parameters = parameters ?? new Dictionary<string, object>();
            parameters["@partType"] = "part";
            where = string.IsNullOrEmpty(where) ? posVisibility : where + " AND " + posVisibility;
            // Always the first page, so limit caps how many results come back.
            return _repository.ListPaginated(1, limit, where, parameters, "created_at DESC");
        }

        public List<Product> SearchPartsByName(string search, int limit = 20)
        {
            // Returning early matters: with blank search BuildFilter would filter by type only and
            // the call would list every part.
            if (string.IsNullOrWhiteSpace(search)) return new List<Product>();
            var (where, parameters) = BuildFilter(search, "part");
            return _repository.ListPaginated(1, limit, where, parameters, "name ASC");
        }

        /// <summary>Tăng tồn kho của một linh kiện có sẵn, không đụng đến các trường khác.</summary>
        public UpsertResult AddStockToExistingPart(long productId, int additionalQuantity)
        {
            if (additionalQuantity <= 0) throw new ArgumentException("Số lượng nhập thêm phải lớn hơn 0.");
            var existing = _repository.GetById(productId);
            // Missing ids and non-part products get the same error, so phones and services cannot
            // be restocked here.
            if (existing == null || existing.Type != "part") throw new ArgumentException("Không tìm thấy linh kiện/phụ kiện tương ứng để nhập thêm.");

            // Only quantity changes, e.g. stock 5 plus 3 gives 8, and the record is written back
            // with its other fields as loaded.
            existing.Quantity += additionalQuantity;
            _repository.Update(existing);
            ActivityLog.Record("update", "product", $"Nhập thêm {additionalQuantity} \"{existing.Name}\" (mã {existing.Sku}) — tồn mới {existing.Quantity}");
            return new UpsertResult { Product = existing, Overwritten = false, UpdatedById = true };
        }

        public void Delete(string role, long productId)
        {
            PermissionService.RequireManager(role);
            // The record is read before deletion so the log text can name it; if none is found,
            // name and SKU appear empty in the log.
            var product = _repository.GetById(productId);
            _repository.Delete(productId);
            ActivityLog.Record("delete", "product", $"Xóa sản phẩm \"{product?.Name}\" (mã {product?.Sku})");
        }

        // Entry point từ Nhập hàng: luôn tạo mới (SKU sinh tại đây), riêng điện thoại
        // trùng IMEI thì ghi đè bản ghi cũ.
        public UpsertResult CreateFromStockIn(Product product)
        {
            // Clearing the Id stops UpsertProduct from editing by Id, so the result is a new
            // record unless a phone's IMEI already exists.
            product.Id = 0;
            return UpsertProduct(product);
        }

        // Entry point của tab Kho: sửa tại chỗ theo Id.
        // Chỉ dành cho quản lý trở lên — cùng mức với màn Kho.
        public UpsertResult UpdateFromInventory(string role, Product product)
        {
            PermissionService.RequireManager(role);
            // An Id is required, but UpsertProduct edits in place only if the stored record exists
            // and has the same type; otherwise the input goes down the create or IMEI path.
            if (product.Id <= 0) throw new ArgumentException("Thiếu ID sản phẩm cần sửa.", nameof(product));
            return UpsertProduct(product);
        }

        public UpsertResult UpsertProduct(Product input)
        {
            if (input.Type != "phone" && input.Type != "part" && input.Type != "service")
                throw new ArgumentException("Loại sản phẩm không hợp lệ.", nameof(input));

            // Whitespace is stripped before the check, so a name of only spaces counts as empty,
            // and the trimmed value is what gets saved and compared for duplicates.
            var name = input.Name?.Trim();
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Tên sản phẩm không được để trống.", nameof(input));
            input.Name = name;

            // Có Id + giữ nguyên loại gốc → luôn là cập nhật tại chỗ.
            if (input.Id > 0)
            {
                var existingById = _repository.GetById(input.Id);
                if (existingById != null && existingById.Type == input.Type)
                    return UpdateExisting(existingById, input);
            }

            // Reached when Id is zero, no record is found, or the type differs from the stored
            // one; parts must carry a cost price, services need not.
            switch (input.Type)
            {
                case "phone": return UpsertPhone(input);
                case "part": return CreateNamedProduct(input, requireCostPrice: true);
                default: return CreateNamedProduct(input, requireCostPrice: false);
            }
        }

        /// <summary>
        /// Copies editable fields onto the loaded record instead of saving input directly, so Id,
        /// Sku, Type and CreatedAt stay as stored, and phones and services keep their stored
        /// quantity.
        /// </summary>
        private UpsertResult UpdateExisting(Product existing, Product input)
        {
            existing.Name = input.Name;
            existing.CostPrice = input.CostPrice;
            existing.SalePrice = input.SalePrice;

            if (existing.Type == "phone")
            {
                existing.Capacity = input.Capacity;
                existing.Color = input.Color;
                // An empty condition defaults to "new" and an empty IMEI is stored as null,
                // matching what UpsertPhone does on creation.
                existing.ConditionStatus = string.IsNullOrEmpty(input.ConditionStatus) ? "new" : input.ConditionStatus;
                existing.Imei = string.IsNullOrEmpty(input.Imei) ? null : input.Imei;
                existing.ModelGeneration = input.ModelGeneration;
                existing.SupplierId = input.SupplierId;
            }
            else
            {
                existing.SpecNote = input.SpecNote;
                // Part quantity comes from the input but is clamped at zero, so -2 becomes 0;
                // services instead get "dich_vu" when no kind is given.
                if (existing.Type == "part")
                    existing.Quantity = Math.Max(0, input.Quantity);
                else
                    existing.ServiceKind = string.IsNullOrEmpty(input.ServiceKind) ? "dich_vu" : input.ServiceKind;
            }

            _repository.Update(existing);
            ActivityLog.Record("update", "product", $"Sửa sản phẩm \"{existing.Name}\" (mã {existing.Sku})");
            return new UpsertResult { Product = existing, Overwritten = false, UpdatedById = true };
        }

        private UpsertResult UpsertPhone(Product input)
        {
            // The negated comparison rejects zero, negatives and any value for which the
            // comparison fails.
            if (!(input.CostPrice > 0))
                throw new ArgumentException("Giá nhập bắt buộc với điện thoại - máy tính bảng.");

            input.Type = "phone";
            input.ConditionStatus = string.IsNullOrEmpty(input.ConditionStatus) ? "new" : input.ConditionStatus;
            input.Imei = string.IsNullOrEmpty(input.Imei) ? null : input.Imei;
            // Each phone record stands for one unit, so quantity is forced to 1 whatever the input
            // says.
            input.Quantity = 1;

            // Without an IMEI there is no lookup and the phone is always inserted as new.
            var existing = input.Imei != null ? _repository.FindByImei(input.Imei) : null;
            if (existing != null)
            {
                // The input takes over the existing record's Id, SKU and creation time, so the
                // update replaces every other field with the incoming values.
                input.Id = existing.Id;
                input.Sku = existing.Sku;
                input.CreatedAt = existing.CreatedAt;
                _repository.Update(input);
                // Bộ nhớ/màu bị ghi đè ở đây, bản ghi cũ không được giữ lại.
                ActivityLog.Record("update", "product", $"Ghi đè điện thoại trùng IMEI \"{input.Name}\" (mã {input.Sku})");
                return new UpsertResult { Product = input, Overwritten = true, UpdatedById = false };
            }

            // A caller-supplied SKU is kept; phones share the "SP" prefix with parts.
            input.Sku = string.IsNullOrEmpty(input.Sku) ? GenerateSku("SP") : input.Sku;
            input.Id = _repository.Insert(input);
            ActivityLog.Record("create", "product", $"Nhập hàng \"{input.Name}\" (mã {input.Sku})");
            return new UpsertResult { Product = input, Overwritten = false, UpdatedById = false };
        }

        private UpsertResult CreateNamedProduct(Product input, bool requireCostPrice)
        {
            // Parts pass true here and services false, so only parts are rejected for a missing or
            // non-positive cost price.
            if (requireCostPrice && !(input.CostPrice > 0))
                throw new ArgumentException($"Giá nhập bắt buộc với {(input.Type == "part" ? "linh kiện - phụ kiện" : "dịch vụ")}.");

            // Name plus type must be unique; the exception carries the stored match and nothing is
            // inserted.
            var existing = _repository.FindByNameAndType(input.Name, input.Type);
            if (existing != null)
                throw new DuplicateProductNameException(existing);

            if (input.Type == "part")
            {
                // A part is stocked with at least one unit, so 0 or -3 become 1 while 5 stays 5.
                input.Quantity = Math.Max(1, input.Quantity);
                input.Sku = string.IsNullOrEmpty(input.Sku) ? GenerateSku("SP") : input.Sku;
            }
            else
            {
                // Service quantity is fixed at 1 and its generated SKU uses the "DV" prefix
                // instead of "SP".
                input.Quantity = 1;
                input.ServiceKind = string.IsNullOrEmpty(input.ServiceKind) ? "dich_vu" : input.ServiceKind;
                input.Sku = string.IsNullOrEmpty(input.Sku) ? GenerateSku("DV") : input.Sku;
            }

            input.Id = _repository.Insert(input);
            var kind = input.Type == "part" ? "linh kiện - phụ kiện" : "dịch vụ";
            ActivityLog.Record("create", "product", $"Thêm {kind} \"{input.Name}\" (mã {input.Sku})");
            return new UpsertResult { Product = input, Overwritten = false, UpdatedById = false };
        }

        /// <summary>
        /// Builds prefix plus six zero-padded digits, e.g. draw 42 with "SP" gives SP000042,
        /// retrying up to 20 draws until the repository reports the code unused; if all 20 are
        /// taken, the last candidate is returned as is.
        /// </summary>
        private string GenerateSku(string prefix)
        {
            // The existence check is what keeps the SKU unique.
            var random = new Random();
            string candidate = null;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                candidate = prefix + random.Next(0, 1_000_000).ToString("D6");
                if (!_repository.SkuExists(candidate)) return candidate;
            }
            return candidate;
        }

        /// <summary>
        /// Returns the conditions joined with AND plus their named parameters, or null for both
        /// when nothing applies; the stock, period and date arguments are optional so searches can
        /// pass only text and type.
        /// </summary>
        private static (string where, Dictionary<string, object> parameters) BuildFilter(string search, string typeFilter, string stockFilter = null, string periodFilter = null, string dateFrom = null, string dateTo = null)
        {
            var conditions = new List<string>();
            var parameters = new Dictionary<string, object>();

            if (!string.IsNullOrWhiteSpace(search))
            {
                conditions.Add("(name LIKE @search OR sku LIKE @search OR imei LIKE @search)");
                // Search text is trimmed and wrapped in wildcards, so " abc " matches any name,
                // SKU or IMEI containing abc.
                parameters["@search"] = "%" + search.Trim() + "%";
            }

            if (!string.IsNullOrWhiteSpace(typeFilter))
            {
                conditions.Add("type = @type");
                parameters["@type"] = typeFilter;
            }

            if (!string.IsNullOrWhiteSpace(stockFilter))
            {
                // Only these two values add a condition and any other string is ignored;
                // out_of_stock matches exactly zero.
                if (stockFilter == "in_stock") conditions.Add("quantity > 0");
                else if (stockFilter == "out_of_stock") conditions.Add("quantity = 0");
            }

            if (!string.IsNullOrWhiteSpace(periodFilter))
            {
                DateTime? from = null;
                DateTime? to = null;
                // Bounds start at local midnight, from is inclusive and to exclusive, and a
                // missing bound leaves that side open, so today and 7days have no upper limit.
                var today = DateTime.Today;
                switch (periodFilter)
                {
                    case "today":
                        from = today;
                        break;
                    case "yesterday":
                        from = today.AddDays(-1);
                        to = today;
                        break;
                    case "7days":
                        from = today.AddDays(-7);
                        break;
                    case "month":
                        from = new DateTime(today.Year, today.Month, 1);
                        break;
                    case "last_month":
                        var firstDayThisMonth = new DateTime(today.Year, today.Month, 1);
                        // AddMonths handles the year change, so in January this spans the previous
                        // December.
                        from = firstDayThisMonth.AddMonths(-1);
                        to = firstDayThisMonth;
                        break;
                    case "quarter":
                        // Rounds the month down to its quarter start: month 8 gives 8 - (7 % 3) =
                        // 7, and month 3 gives 3 - 2 = 1.
                        var q = today.Month - (today.Month - 1) % 3;
                        from = new DateTime(today.Year, q, 1);
                        break;
                    case "last_quarter":
                        var thisQuarterStartMonth = today.Month - (today.Month - 1) % 3;
                        var firstCurrentQuarter = new DateTime(today.Year, thisQuarterStartMonth, 1);
                        // Three months before the current quarter start, e.g. a quarter starting
                        // in month 1 yields month 10 of the previous year up to month 1.
                        from = firstCurrentQuarter.AddMonths(-3);
                        to = firstCurrentQuarter;
                        break;
                    case "custom":
                        // Dates must match yyyy-MM-dd exactly; a side that fails to parse is left
                        // open rather than raising an error.
                        if (DateTime.TryParseExact(dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var df)) from = df;
                        // One day is added so the exclusive upper bound still includes the whole
                        // chosen end day.
                        if (DateTime.TryParseExact(dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) to = dt.AddDays(1);
                        break;
                }
                if (from.HasValue)
                {
                    conditions.Add("created_at >= @periodFrom");
                    parameters["@periodFrom"] = from.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
                }
                if (to.HasValue)
                {
                    conditions.Add("created_at < @periodTo");
                    parameters["@periodTo"] = to.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
                }
            }

            // Returning nulls instead of an empty string and dictionary is why
            // SearchAvailableForSale creates its own dictionary.
            return conditions.Count == 0 ? (null, null) : (string.Join(" AND ", conditions), parameters);
        }

        /// <summary>
        /// Overwritten is set only when a phone replaced the record with the same IMEI; UpdatedById
        /// is set by in-place edits and restocking.
        /// </summary>
        public class UpsertResult
        {
            public Product Product { get; set; }
            public bool Overwritten { get; set; }
            public bool UpdatedById { get; set; }
        }
    }
}
