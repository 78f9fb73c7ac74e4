/*
 * Stores commission rates as one JSON value in the settings table and turns a month of sales into
 * per-seller commission rows. QueryByMonth reads the current settings and seller records, then
 * streams every line of non-cancelled sales in that month. It lets CommissionCalculator pick each
 * line's bucket and amount, and adds counts and totals per seller id. The setters and QueryByMonth
 * call PermissionService.RequireManager first, but GetSettings does not, and changes are recorded
 * through ActivityLog.
 */
using System;
using System.Collections.Generic;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using Newtonsoft.Json;
using System.Linq;

namespace ElteDor.Core.Services;

/// <summary>
/// Hoa hồng: cấu hình lưu JSON một dòng trong <c>settings</c>, gộp hoa hồng từ dữ liệu bán theo tháng.
/// Sửa cấu hình, lương cơ bản và xem bảng hoa hồng chỉ dành cho Quản lý.
/// </summary>
public class CommissionService
{
    /// <summary>
    /// This is the key of the settings row that holds the serialized CommissionSettings.
    /// </summary>
    private const string SettingsKey = "commission_settings";

    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly SettingsRepository _settingsRepository;
    private readonly SellerRepository _sellerRepository;

    public CommissionService(SqliteConnectionFactory connectionFactory, SettingsRepository settingsRepository,
        SellerRepository sellerRepository)
    {
        _connectionFactory = connectionFactory;
        _settingsRepository = settingsRepository;
        _sellerRepository = sellerRepository;
    }

    public CommissionSettings GetSettings()
    {
        var json = _settingsRepository.GetValue(SettingsKey);
        // If there is no stored value, or the JSON deserializes to null, a default
        // CommissionSettings is returned, so callers get an object rather than null.
        if (string.IsNullOrEmpty(json)) return new CommissionSettings();
        return JsonConvert.DeserializeObject<CommissionSettings>(json) ?? new CommissionSettings();
    }

    public void SetSettings(string role, CommissionSettings settings)
    {
        PermissionService.RequireManager(role);
        _settingsRepository.SetValue(SettingsKey, JsonConvert.SerializeObject(settings));
        ActivityLog.Record("update", "commission", "Sửa cấu hình mức hoa hồng");
    }

    public void SetSellerBaseSalary(string role, long sellerId, decimal baseSalary)
    {
        PermissionService.RequireManager(role);
        // An unknown seller id throws ArgumentException before anything is changed.
        var seller = _sellerRepository.GetById(sellerId)
            ?? throw new ArgumentException("Không tìm thấy người bán.");
        seller.BaseSalary = baseSalary;
        _sellerRepository.Update(seller);
        ActivityLog.Record("update", "commission", $"Sửa lương cơ bản người bán \"{seller.Name}\" thành {baseSalary:N0}đ");
    }

    /// <summary>Gộp hoa hồng tháng theo từng người bán — hoá đơn đã huỷ không tính.</summary>
    public List<CommissionRow> QueryByMonth(string role, string month)
    {
        PermissionService.RequireManager(role);
        var settings = GetSettings();
        // Loads every seller in one page, so each seller id in the month's sales finds its
        // current name and base salary.
        var sellers = _sellerRepository.ListPaginated(1, int.MaxValue, null, null, "id DESC");
        var sellerNames = sellers.ToDictionary(s => s.Id, s => s.Name);
        var sellerBaseSalaries = sellers.ToDictionary(s => s.Id, s => s.BaseSalary);
        var rows = new Dictionary<long, CommissionRow>();

        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT si.product_type, si.qty, si.sale_price_snapshot, si.cost_price_snapshot, si.service_kind_snapshot, s.seller_id
FROM sale_items si
JOIN sales s ON s.id = si.sale_id
WHERE s.status != 'cancelled'
  AND strftime('%Y-%m', s.sold_at) = @month;";
        // month must be a four-digit year, a dash and a two-digit month, the shape
        // strftime('%Y-%m') produces from sold_at; any other form matches no rows.
        command.Parameters.AddWithValue("@month", month);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Lines from sales with no seller are grouped under id 0, with a placeholder name and
            // zero base salary.
            var sellerId = reader["seller_id"] == DBNull.Value ? 0L : Convert.ToInt64(reader["seller_id"]);
            if (!rows.TryGetValue(sellerId, out var row))
            {
                // Name and base salary come from the current seller record, not from the time of
                // sale, so later edits change past months' rows. An id missing from the seller
                // list also gets the placeholder.
                row = new CommissionRow
                {
                    SellerId = sellerId,
                    SellerName = sellerId != 0 && sellerNames.TryGetValue(sellerId, out var n) ? n : "Không rõ người bán",
                    BaseSalary = sellerId != 0 && sellerBaseSalaries.TryGetValue(sellerId, out var b) ? b : 0m,
                };
                rows[sellerId] = row;
            }

            // Prices come from snapshot columns saved with the sale, so later product price
            // changes do not alter past commission; a missing price counts as 0.
            var line = new CommissionCalculator.LineInput
            {
                ProductType = (string)reader["product_type"],
                ServiceKind = reader["service_kind_snapshot"] as string,
                Qty = Convert.ToInt32(reader["qty"]),
                SalePrice = reader["sale_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["sale_price_snapshot"]),
                CostPrice = reader["cost_price_snapshot"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["cost_price_snapshot"]),
            };
            var result = CommissionCalculator.Calculate(line, settings);
            switch (result.Bucket)
            {
                case CommissionCalculator.Bucket.Phone:
                    row.PhoneCount += line.Qty;
                    row.PhoneCommission += result.Commission;
                    break;
                case CommissionCalculator.Bucket.Part:
                    row.PartCount += line.Qty;
                    row.PartCommission += result.Commission;
                    break;
                case CommissionCalculator.Bucket.Service:
                    row.ServiceCount += line.Qty;
                    row.ServiceCommission += result.Commission;
                    break;
                case CommissionCalculator.Bucket.Other:
                    row.OtherCount += line.Qty;
                    row.OtherCommission += result.Commission;
                    break;
                // continue skips the Total update, so None lines add nothing. A seller whose lines
                // are all None still gets a row of zeros, because the row was created above.
                case CommissionCalculator.Bucket.None:
                    continue;
            }
            // Total is the sum of the four bucket commissions.
            row.Total += result.Commission;
        }

        // Rows are ordered highest total first, and a row exists only for a seller id with at
        // least one line that month.
        return rows.Values.OrderByDescending(r => r.Total).ToList();
    }
}
