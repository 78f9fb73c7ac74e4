using System;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Logic tính toán Chiết khấu/Giảm giá đơn POS: vừa theo % vừa theo số tiền nhập trực tiếp.
    /// Không phụ thuộc UI. Trả về số tiền giảm (VND tròn số).
    /// </summary>
    public static class PricingCalculator
    {
        /// <summary>Tiền giảm thực tế (0..subtotal) theo loại chiết khấu. "percent":
        /// rawValue coi là % được nhập, kẹp trần 100% rồi làm tròn VND nguyên. "amount": VND
        /// cần giảm (kẹp 0..subtotal). Loại khác (NULL/không nhận diện được) → 0.</summary>
        public static decimal ComputeDiscount(decimal subtotal, string discountType, decimal rawValue)
        {
            // A negative input is treated as 0.
            decimal value = Math.Max(0, rawValue);
            decimal amount;

            switch (discountType)
            {
                case "percent":
                    // Example: a subtotal of 199,999 at 15% gives 29,999.85, which rounds to
                    // 30,000. Midpoints round away from zero, so .5 goes up.
                    amount = Math.Round(subtotal * Math.Min(value, 100m) / 100m, MidpointRounding.AwayFromZero);
                    break;
                case "amount":
                    amount = value;
                    break;
                default:
                    return 0m;
            }

            // The final clamp also keeps a fixed-amount discount from going above the subtotal.
            return Math.Max(0, Math.Min(amount, subtotal));
        }

        /// <summary>Tổng khách phải trả = subtotal − discount (tối thiểu 0).</summary>
        public static decimal ComputeGrandTotal(decimal subtotal, decimal discountAmount) =>
            Math.Max(0, subtotal - discountAmount);
    }
}
