/*
 * Copies customers to and from an Excel workbook with ClosedXML, and both directions start with a
 * manager-role check. Export loads all customers in one page and writes one row each under a fixed
 * header row, then returns the saved file as bytes. Import walks sheet one from row 2 and requires
 * a name and phone on each row. It updates the customer whose ID is in column A through
 * CustomerService, or else creates a new one. Counts and per-row skip messages go into a
 * CustomerImportResult, so one bad row does not stop the run.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.Core.Excel
{
    public class CustomerExcelService
    {
        // Thứ tự + tên cột cố định.
        private static readonly string[] ColumnHeaders =
            { "ID", "Mã KH", "Tên khách hàng", "Số điện thoại", "Địa chỉ", "Email", "Ghi chú" };

        private readonly CustomerService _customerService;
        private readonly CustomerRepository _customerRepository;

        public CustomerExcelService(CustomerService customerService, CustomerRepository customerRepository)
        {
            _customerService = customerService;
            _customerRepository = customerRepository;
        }

        public byte[] Export(string role)
        {
            PermissionService.RequireManager(role);

            // Page 1 with size int.MaxValue requests every customer in a single list, sorted by
            // created_at descending.
            var all = _customerRepository.ListPaginated(1, int.MaxValue, null, null, "created_at DESC");

            using (var wb = new XLWorkbook())
            {
                var sheet = wb.Worksheets.Add("Khách hàng");

                // Headers fill row 1, columns 1 to 7, which are the same column numbers Import
                // reads, so an exported file can be imported back.
                for (var c = 0; c < ColumnHeaders.Length; c++)
                    sheet.Cell(1, c + 1).Value = ColumnHeaders[c];

                var row = 2;
                foreach (var customer in all)
                {
                    // Null strings are written as empty text. Column 2 (Code) is exported even
                    // though Import ignores it.
                    sheet.Cell(row, 1).Value = customer.Id;
                    sheet.Cell(row, 2).Value = customer.Code ?? "";
                    sheet.Cell(row, 3).Value = customer.Name ?? "";
                    sheet.Cell(row, 4).Value = customer.Phone ?? "";
                    sheet.Cell(row, 5).Value = customer.Address ?? "";
                    sheet.Cell(row, 6).Value = customer.Email ?? "";
                    sheet.Cell(row, 7).Value = customer.Note ?? "";
                    row++;
                }

                // The workbook is saved into memory and returned as a byte array; writing a file
                // is left to the caller.
                using (var ms = new MemoryStream())
                {
                    wb.SaveAs(ms);
                    return ms.ToArray();
                }
            }
        }

        // Upsert: ID lấy thẳng từ cột A. ID hợp lệ + tìm thấy → Update (giữ Code),
        // còn lại → Create mới.
        public CustomerImportResult Import(string role, Stream fileStream)
        {
            PermissionService.RequireManager(role);

            var result = new CustomerImportResult();

            using (var wb = new XLWorkbook(fileStream))
            {
                var sheet = wb.Worksheet(1);
                // LastRowUsed gives null for a blank sheet; falling back to 1 makes the loop run
                // zero times.
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;

                // Row 1 is the header. r is the real sheet row number used in skip messages.
                for (var r = 2; r <= lastRow; r++)
                {
                    // Fully empty rows are passed over silently and are not listed as skipped.
                    if (sheet.Row(r).IsEmpty())
                        continue;

                    try
                    {
                        // Cột 2 (Mã KH) không được đọc khi nhập.
                        var idText = sheet.Cell(r, 1).GetString().Trim();
                        var name = sheet.Cell(r, 3).GetString().Trim();
                        var phone = sheet.Cell(r, 4).GetString().Trim();
                        // Both fields are checked after trimming, so a cell holding only spaces
                        // counts as missing.
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(phone))
                        {
                            result.SkippedRows.Add($"Dòng {r}: thiếu Tên khách hàng hoặc Số điện thoại.");
                            continue;
                        }
                        var address = NullIfEmpty(sheet.Cell(r, 5).GetString());
                        var email = NullIfEmpty(sheet.Cell(r, 6).GetString());
                        var note = NullIfEmpty(sheet.Cell(r, 7).GetString());

                        // Only a positive number tries an update: "12" looks up id 12, while
                        // "abc", "0" or "-3" go straight to create.
                        if (long.TryParse(idText, out var id) && id > 0)
                        {
                            // An ID that parses but matches no customer also falls through to
                            // create, and the new Customer is built without the sheet's ID.
                            var existing = _customerRepository.GetById(id);
                            if (existing != null)
                            {
                                existing.Name = name;
                                existing.Phone = phone;
                                existing.Address = address;
                                existing.Email = email;
                                existing.Note = note;
                                // existing.Code giữ nguyên.
                                _customerService.Update(role, existing);
                                result.UpdatedCount++;
                                continue;
                            }
                        }

                        // Không tìm thấy ID hợp lệ → tạo mới.
                        _customerService.Create(new Customer
                        {
                            Name = name,
                            Phone = phone,
                            Address = address,
                            Email = email,
                            Note = note
                        });
                        // The counter rises only after Create returns; an exception skips it and
                        // goes to the catch.
                        result.CreatedCount++;
                    }
                    catch (Exception ex)
                    {
                        // The message records the sheet row number and the exception text.
                        result.SkippedRows.Add($"Dòng {r}: {ex.Message}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null; any other value is returned trimmed.
        /// </summary>
        private static string NullIfEmpty(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
