/*
 * Moves products between the database and a 15-column Excel sheet. Export writes type, condition
 * and service-kind codes as Vietnamese labels, and import maps the labels back to codes. Export
 * looks up supplier names by id and writes one row per product. Import resolves supplier names to
 * ids case-insensitively, builds a Product from each row with ParseRow, and passes it to
 * ProductService.UpsertProduct. Results are tallied in a ProductImportResult and one activity-log
 * entry sums up the run; both paths check the manager role first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.Core.Excel
{
    /// <summary>
    /// For each processed row, exactly one of the three counts goes up; a row that throws adds one
    /// message to SkippedRows instead.
    /// </summary>
    public class ProductImportResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int OverwrittenCount { get; set; }
        public List<string> SkippedRows { get; } = new List<string>();
    }

    public class ProductExcelService
    {
        // Thứ tự + tên cột cố định (ID + 14 cột nghiệp vụ).
        private static readonly string[] ColumnHeaders =
            { "ID", "Loại", "Mã hàng", "Tên sản phẩm", "Dung lượng", "Màu sắc", "Tình trạng",
              "Đời máy", "IMEI/Serial", "Nhà cung cấp", "Đặc tính", "Số lượng", "Giá nhập", "Giá bán đề xuất",
              "Phân loại DV" };

        // DB code (EN) <-> nhãn hiển thị (VN) của cột Loại
        private static readonly Dictionary<string, string> TypeToLabel = new Dictionary<string, string>
        {
            { "phone", "Điện thoại - MTB" },
            { "part", "Linh kiện - Phụ kiện" },
            { "service", "Dịch vụ" }
        };

        // DB code (EN) <-> nhãn hiển thị (VN) của cột Tình trạng
        private static readonly Dictionary<string, string> ConditionToLabel = new Dictionary<string, string>
        {
            { "new", "Mới" },
            { "old", "Cũ" }
        };

        // DB code (EN) <-> nhãn hiển thị (VN) của cột Phân loại DV
        private static readonly Dictionary<string, string> ServiceKindToLabel = new Dictionary<string, string>
        {
            { "dich_vu", "Dịch vụ" },
            { "ho_tro_khac", "Hỗ trợ khác" }
        };

        private readonly ProductService _productService;
        private readonly ProductRepository _productRepository;
        private readonly SupplierRepository _supplierRepository;

        public ProductExcelService(ProductService productService, ProductRepository productRepository,
            SupplierRepository supplierRepository)
        {
            _productService = productService;
            _productRepository = productRepository;
            _supplierRepository = supplierRepository;
        }

        public byte[] Export(string role)
        {
            PermissionService.RequireManager(role);

            // All products come in one page of size int.MaxValue, requested sorted by created_at
            // descending.
            var all = _productRepository.ListPaginated(1, int.MaxValue, null, null, "created_at DESC");
            // Supplier names are loaded once into an id-to-name dictionary, so each product row
            // needs only a lookup.
            var suppliersById = _supplierRepository.ListPaginated(1, int.MaxValue, null, null, "id DESC").ToDictionary(s => s.Id, s => s.Name);

            using (var wb = new XLWorkbook())
            {
                var sheet = wb.Worksheets.Add("Kho hàng");

                // Header row 1 uses the same column numbers that ParseRow reads, so an exported
                // sheet can be imported again.
                for (var c = 0; c < ColumnHeaders.Length; c++)
                    sheet.Cell(1, c + 1).Value = ColumnHeaders[c];

                var row = 2;
                foreach (var product in all)
                {
                    sheet.Cell(row, 1).Value = product.Id;
                    // The indexer needs Type to be phone, part or service; any other value, or
                    // null, throws and ends the export.
                    sheet.Cell(row, 2).Value = TypeToLabel[product.Type];
                    sheet.Cell(row, 3).Value = product.Sku ?? "";
                    sheet.Cell(row, 4).Value = product.Name ?? "";
                    sheet.Cell(row, 5).Value = product.Capacity ?? "";
                    sheet.Cell(row, 6).Value = product.Color ?? "";
                    // Unlike Type, this lookup is checked, so a null or unknown condition code
                    // gives an empty cell.
                    sheet.Cell(row, 7).Value = product.ConditionStatus != null && ConditionToLabel.ContainsKey(product.ConditionStatus) ? ConditionToLabel[product.ConditionStatus] : "";
                    sheet.Cell(row, 8).Value = product.ModelGeneration ?? "";
                    sheet.Cell(row, 9).Value = product.Imei ?? "";
                    // A missing supplier id, or one not among the loaded suppliers, leaves the
                    // cell empty.
                    sheet.Cell(row, 10).Value = product.SupplierId.HasValue && suppliersById.ContainsKey(product.SupplierId.Value)
                        ? suppliersById[product.SupplierId.Value] : "";
                    sheet.Cell(row, 11).Value = product.SpecNote ?? "";
                    // Quantity is written only for parts. For other types column 12 stays blank,
                    // which ParseIntOrDefault reads back as 0.
                    if (product.Type == "part")
                        sheet.Cell(row, 12).Value = product.Quantity;
                    // A null cost price is exported as 0 and so comes back as 0. A null sale price
                    // leaves column 14 empty, which imports back as null.
                    sheet.Cell(row, 13).Value = product.CostPrice ?? 0m;
                    if (product.SalePrice != null)
                        sheet.Cell(row, 14).Value = product.SalePrice.Value;
                    sheet.Cell(row, 15).Value = product.ServiceKind != null && ServiceKindToLabel.ContainsKey(product.ServiceKind) ? ServiceKindToLabel[product.ServiceKind] : "";
                    row++;
                }

                using (var ms = new MemoryStream())
                {
                    wb.SaveAs(ms);
                    return ms.ToArray();
                }
            }
        }

        // Upsert: ID lấy thẳng từ cột A; ProductService.UpsertProduct quyết định
        // thêm mới, sửa hay ghi đè từng dòng.
        public ProductImportResult Import(string role, Stream fileStream)
        {
            PermissionService.RequireManager(role);

            var result = new ProductImportResult();
            // Names are trimmed and grouped ignoring case, and each group keeps the first id in
            // the list the query returns. For example, "ABC" and "abc " map to one id, and lookups
            // also ignore case.
            var suppliersByName = _supplierRepository.ListPaginated(1, int.MaxValue, null, null, "id DESC")
                .GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            using (var wb = new XLWorkbook(fileStream))
            {
                var sheet = wb.Worksheet(1);
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;

                for (var r = 2; r <= lastRow; r++)
                {
                    if (sheet.Row(r).IsEmpty())
                        continue;

                    try
                    {
                        var product = ParseRow(sheet, r, suppliersByName);
                        // Captured before the upsert. Id is 0 when column A is blank or not a
                        // number.
                        var hasId = product.Id > 0;
                        var upsert = _productService.UpsertProduct(product);
                        // Overwritten comes first. Otherwise a row counts as updated if the
                        // service reports UpdatedById or the sheet gave a positive ID. For
                        // example, ID 7 counts as updated even when UpdatedById is false.
                        if (upsert.Overwritten)
                            result.OverwrittenCount++;
                        else if (upsert.UpdatedById || hasId)
                            result.UpdatedCount++;
                        else
                            result.CreatedCount++;
                    }
                    catch (Exception ex)
                    {
                        result.SkippedRows.Add($"Dòng {r}: {ex.Message}");
                    }
                }
            }

            // Written once after the loop, even if every row was skipped. If opening the workbook
            // throws, the exception leaves the method and nothing is logged.
            ActivityLog.Record("update", "product",
                $"Nhập kho hàng từ Excel: thêm {result.CreatedCount}, sửa {result.UpdatedCount}, ghi đè {result.OverwrittenCount}, bỏ qua {result.SkippedRows.Count} dòng lỗi");

            return result;
        }

        /// <summary>
        /// Turns labels back into codes. An unknown Type label throws ArgumentException, which
        /// Import records as a skipped row. Unknown or blank condition and service-kind labels fall
        /// back to "new" and "dich_vu".
        /// </summary>
        private static Product ParseRow(IXLWorksheet sheet, int row, Dictionary<string, long> suppliersByName)
        {
            var idText = sheet.Cell(row, 1).GetString().Trim();
            var typeLabel = sheet.Cell(row, 2).GetString().Trim();
            // When no label matches, FirstOrDefault yields a default pair whose Key is null, so
            // the throw runs. Matching is exact and case-sensitive on the trimmed text.
            var type = TypeToLabel.FirstOrDefault(kv => kv.Value == typeLabel).Key
                ?? throw new ArgumentException($"Loại sản phẩm \"{typeLabel}\" không hợp lệ.");

            var conditionLabel = sheet.Cell(row, 7).GetString().Trim();
            var condition = ConditionToLabel.FirstOrDefault(kv => kv.Value == conditionLabel).Key ?? "new";

            var supplierName = sheet.Cell(row, 10).GetString().Trim();
            // A blank or unknown supplier name leaves SupplierId null instead of failing the row.
            long? supplierId = string.IsNullOrEmpty(supplierName) || !suppliersByName.ContainsKey(supplierName)
                ? (long?)null
                : suppliersByName[supplierName];

            var serviceKindLabel = sheet.Cell(row, 15).GetString().Trim();
            // The "dich_vu" default applies to every type, including phones and parts.
            var serviceKind = ServiceKindToLabel.FirstOrDefault(kv => kv.Value == serviceKindLabel).Key ?? "dich_vu";

            return new Product
            {
                Id = long.TryParse(idText, out var parsedId) ? parsedId : 0L,
                Type = type,
                Sku = NullIfEmpty(sheet.Cell(row, 3).GetString()),
                Name = sheet.Cell(row, 4).GetString().Trim(),
                Capacity = NullIfEmpty(sheet.Cell(row, 5).GetString()),
                Color = NullIfEmpty(sheet.Cell(row, 6).GetString()),
                ConditionStatus = condition,
                ModelGeneration = NullIfEmpty(sheet.Cell(row, 8).GetString()),
                Imei = NullIfEmpty(sheet.Cell(row, 9).GetString()),
                SupplierId = supplierId,
                SpecNote = NullIfEmpty(sheet.Cell(row, 11).GetString()),
                Quantity = ParseIntOrDefault(sheet.Cell(row, 12), 0),
                CostPrice = ParseDecimalOrDefault(sheet.Cell(row, 13), 0m),
                SalePrice = ParseDecimalOrNull(sheet.Cell(row, 14)),
                ServiceKind = serviceKind
            };
        }

        private static int ParseIntOrDefault(IXLCell cell, int defaultValue)
        {
            if (cell.IsEmpty() || !cell.TryGetValue(out double value))
                return defaultValue;
            // The double is truncated toward zero, so 3.9 becomes 3 and -2.5 becomes -2. Empty
            // cells, or cells that cannot be read as a number, give the default.
            return (int)value;
        }

        private static decimal ParseDecimalOrDefault(IXLCell cell, decimal defaultValue)
        {
            if (cell.IsEmpty() || !cell.TryGetValue(out double value))
                return defaultValue;
            // A value outside the decimal range throws OverflowException, which makes Import skip
            // the row.
            return (decimal)value;
        }

        private static decimal? ParseDecimalOrNull(IXLCell cell)
        {
            // Unlike the cost column, an empty or non-numeric cell yields null, so the imported
            // product has no sale price.
            if (cell.IsEmpty() || !cell.TryGetValue(out double value))
                return null;
            return (decimal)value;
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null; any other value is trimmed.
        /// </summary>
        private static string NullIfEmpty(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
