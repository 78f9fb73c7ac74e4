/*
 * Turns an InvoiceData into an ordered list of InvoiceLine entries for a sales receipt. The order
 * is store header, invoice details, an optional customer block, one block per item, totals,
 * payment methods, warranty text and a closing thank-you. Subtotal, discount, line totals and
 * total are printed as supplied and are never recomputed here. The only shared state is the static
 * payment-label map, so Build has no side effects and gives the same lines for the same data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public static class InvoiceContentBuilder
    {
        /// <summary>
        /// Maps stored payment-method keys to printed labels. Keys missing from this map are
        /// printed as they are by BuildPaymentMethodsText.
        /// </summary>
        private static readonly Dictionary<string, string> PaymentLabels = new()
        {
            ["cash"] = "Tiền mặt",
            ["transfer"] = "Chuyển khoản",
            ["card"] = "Thẻ",
            ["wallet"] = "Ví điện tử",
            ["debt"] = "Công nợ",
        };

        public static List<InvoiceLine> Build(InvoiceData invoice)
        {
            var lines = new List<InvoiceLine>();
            var store = invoice.Store;

            lines.Add(InvoiceLine.TextLine(store.Name, InvoiceLineStyle.Title, bold: true, align: InvoiceAlign.Center));
            if (!string.IsNullOrEmpty(store.Address))
                lines.Add(InvoiceLine.TextLine(store.Address, InvoiceLineStyle.Normal, align: InvoiceAlign.Center));

            // Phone and tax code share one centered line joined by " · ". The line is left out
            // when both are empty.
            var storeExtras = new List<string>();
            if (!string.IsNullOrEmpty(store.Phone)) storeExtras.Add($"ĐT: {store.Phone}");
            if (!string.IsNullOrEmpty(store.TaxCode)) storeExtras.Add($"MST: {store.TaxCode}");
            if (storeExtras.Count > 0)
                lines.Add(InvoiceLine.TextLine(string.Join(" · ", storeExtras), InvoiceLineStyle.Normal, align: InvoiceAlign.Center));
            if (!string.IsNullOrEmpty(store.Website))
                lines.Add(InvoiceLine.TextLine(store.Website!, InvoiceLineStyle.Normal, align: InvoiceAlign.Center));

            lines.Add(InvoiceLine.DividerLine());
            lines.Add(InvoiceLine.TextLine("HÓA ĐƠN BÁN HÀNG", InvoiceLineStyle.Header, bold: true, align: InvoiceAlign.Center));
            lines.Add(InvoiceLine.TextLine($"Số HĐ: {invoice.InvoiceNo} · Mã đơn: {invoice.SaleCode}", InvoiceLineStyle.Small, align: InvoiceAlign.Center));
            // Invariant culture and a fixed pattern keep the timestamp independent of the
            // machine's regional settings.
            lines.Add(InvoiceLine.Row("Thời gian:", invoice.SoldAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)));
            // A null or empty seller name prints an em dash, so the row is never blank.
            lines.Add(InvoiceLine.Row("Người bán:", string.IsNullOrEmpty(invoice.SellerName) ? "—" : invoice.SellerName!, boldRight: true));
            lines.Add(InvoiceLine.DividerLine());

            // The whole customer block, including its closing divider, appears only when a
            // customer is attached.
            if (invoice.Customer is { } customer)
            {
                lines.Add(InvoiceLine.TextLine("KHÁCH HÀNG", InvoiceLineStyle.Small, bold: true, align: InvoiceAlign.Left));
                lines.Add(InvoiceLine.Row("Tên:", customer.Name, boldRight: true));
                lines.Add(InvoiceLine.Row("Điện thoại:", customer.Phone));
                if (!string.IsNullOrEmpty(customer.Code))
                    lines.Add(InvoiceLine.Row("Mã KH:", customer.Code));
                if (!string.IsNullOrEmpty(customer.Address))
                    lines.Add(InvoiceLine.Row("Địa chỉ:", customer.Address));
                lines.Add(InvoiceLine.DividerLine());
            }

            lines.Add(InvoiceLine.Row("SẢN PHẨM", "SL      T.TIỀN", InvoiceLineStyle.Small));
            lines.Add(InvoiceLine.DividerLine());

            foreach (var item in invoice.Items)
            {
                lines.Add(InvoiceLine.TextLine(item.Name, InvoiceLineStyle.Normal, bold: true, align: InvoiceAlign.Left));
                if (!string.IsNullOrEmpty(item.Imei))
                    lines.Add(InvoiceLine.TextLine($"IMEI {item.Imei}", InvoiceLineStyle.Small, align: InvoiceAlign.Left));
                // The left side is quantity times unit price without the currency suffix, e.g. "2
                // x 1,500,000". The right side is the item's LineTotal with the suffix.
                lines.Add(InvoiceLine.Row($"{item.Qty} x {FormatMoney(item.SalePrice, withSuffix: false)}", FormatMoney(item.LineTotal), boldRight: true));
                lines.Add(InvoiceLine.DividerLine());
            }

            lines.Add(InvoiceLine.Row("Tạm tính", FormatMoney(invoice.Subtotal)));
            // The discount row is printed only for a positive amount, prefixed with a minus sign.
            if (invoice.DiscountAmount > 0)
                lines.Add(InvoiceLine.Row("Giảm giá", "-" + FormatMoney(invoice.DiscountAmount)));
            lines.Add(InvoiceLine.DividerLine());
            lines.Add(InvoiceLine.Row("TỔNG THU", FormatMoney(invoice.Total), InvoiceLineStyle.Header, boldRight: true));
            lines.Add(InvoiceLine.DividerLine());

            lines.Add(InvoiceLine.Row("Hình thức TT:", BuildPaymentMethodsText(invoice.PaymentMethods), boldRight: true));
            lines.Add(InvoiceLine.DividerLine());

            // Custom policy text replaces the default warranty line. It is trimmed, then split on
            // any of the three newline styles, with "\r\n" listed first so a Windows line break
            // counts as a single break. Blank lines are dropped.
            var policyText = invoice.WarrantyPolicyText?.Trim();
            if (!string.IsNullOrEmpty(policyText))
            {
                foreach (var policyLine in policyText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    if (string.IsNullOrWhiteSpace(policyLine))
                        continue;
                    lines.Add(InvoiceLine.TextLine(policyLine, InvoiceLineStyle.Small, align: InvoiceAlign.Center));
                }
            }
            else
            {
                // Only the value "day" selects the day unit. Any other value, null included,
                // prints months.
                var unitNew = invoice.WarrantyUnitNew == "day" ? "ngày" : "tháng";
                lines.Add(InvoiceLine.TextLine($"Bảo hành máy mới {invoice.WarrantyValueNew} {unitNew} · Vui lòng giữ hóa đơn để bảo hành.", InvoiceLineStyle.Small, align: InvoiceAlign.Center));
            }

            lines.Add(InvoiceLine.DividerLine());
            lines.Add(InvoiceLine.TextLine("XIN CẢM ƠN QUÝ KHÁCH!", InvoiceLineStyle.Normal, bold: true, align: InvoiceAlign.Center));
            lines.Add(InvoiceLine.TextLine("Hẹn gặp lại quý khách", InvoiceLineStyle.Small, align: InvoiceAlign.Center));

            return lines;
        }

        private static string BuildPaymentMethodsText(List<string> methods)
        {
            // When no methods are recorded, the cash label is used.
            if (methods is null || methods.Count == 0)
                return PaymentLabels["cash"];
            // Each key maps through PaymentLabels or stays as typed, and the results are joined
            // with " + ". For example, cash and transfer give "Tiền mặt + Chuyển khoản".
            var labels = methods.Select(m => PaymentLabels.TryGetValue(m, out var label) ? label : m);
            return string.Join(" + ", labels);
        }

        private static string FormatMoney(decimal amount, bool withSuffix = true)
        {
            // N0 with invariant culture gives comma grouping and no decimal places, so 1234567
            // becomes "1,234,567đ", or "1,234,567" without the suffix. Any fraction is rounded
            // away.
            var text = amount.ToString("N0", CultureInfo.InvariantCulture);
            return withSuffix ? text + "đ" : text;
        }
    }
}
