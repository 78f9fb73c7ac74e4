/*
 * Maps one sale line to a commission bucket and amount, using the rates and profit thresholds in
 * CommissionSettings. Commission is always a flat rate times Qty, never a percentage; price and
 * cost only decide the bucket.
 */
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

/// <summary>
/// Phân loại + tính riêng từng dòng hàng bán vào đúng giỏ hoa hồng (điện thoại / phụ kiện /
/// dịch vụ / khác) — thuần tính toán, không tham chiếu SQLite.
/// </summary>
public static class CommissionCalculator
{
    /// <summary>
    /// A line in None earns nothing and is skipped when totals are summed.
    /// </summary>
    public enum Bucket { None, Phone, Part, Service, Other }

    public class LineInput
    {
        public string ProductType { get; set; } = null!;
        public string? ServiceKind { get; set; }
        public int Qty { get; set; }
        public decimal SalePrice { get; set; }
        public decimal CostPrice { get; set; }
    }

    public class LineResult
    {
        public Bucket Bucket { get; set; }
        public decimal Commission { get; set; }
    }

    public static LineResult Calculate(LineInput line, CommissionSettings settings)
    {
        if (line.ProductType == "phone")
        {
            return new LineResult { Bucket = Bucket.Phone, Commission = line.Qty * settings.PhoneRate };
        }

        if (line.ProductType == "part")
        {
            // Profit is per unit and is checked before multiplying by Qty. For example, sale 150,
            // cost 100 and threshold 30 give a profit of 50, so 3 units earn 3 × PartRate; a
            // profit equal to the threshold earns nothing.
            decimal profit = line.SalePrice - line.CostPrice;
            if (profit <= settings.PartProfitThreshold)
                return new LineResult { Bucket = Bucket.None, Commission = 0m };
            return new LineResult { Bucket = Bucket.Part, Commission = line.Qty * settings.PartRate };
        }

        if (line.ProductType == "service")
        {
            // A null or empty service kind counts as regular service.
            var serviceKind = string.IsNullOrEmpty(line.ServiceKind) ? "dich_vu" : line.ServiceKind;
            if (serviceKind == "ho_tro_khac")
            {
                // This kind earns OtherRate only when sold at price zero; any charged price puts
                // it in None.
                if (line.SalePrice != 0m)
                    return new LineResult { Bucket = Bucket.None, Commission = 0m };
                return new LineResult { Bucket = Bucket.Other, Commission = line.Qty * settings.OtherRate };
            }

            decimal profit = line.SalePrice - line.CostPrice;
            // Unlike parts, a low-profit service falls back to the Other bucket instead of earning
            // nothing.
            if (profit <= settings.ServiceProfitThreshold)
                return new LineResult { Bucket = Bucket.Other, Commission = line.Qty * settings.OtherRate };
            return new LineResult { Bucket = Bucket.Service, Commission = line.Qty * settings.ServiceRate };
        }

        return new LineResult { Bucket = Bucket.None, Commission = 0m };
    }
}
