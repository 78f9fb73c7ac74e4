using System;
using System.Collections.Generic;

namespace ElteDor.Core.Domain
{
    // Dữ liệu để in hóa đơn.
    public class InvoiceData
    {
        // Thông tin cửa hàng.
        public InvoiceStoreInfo Store { get; set; }

        // Mã hóa đơn tạo ra.
        public string InvoiceNo { get; set; }

        /// <summary>
        /// The sale's own code, kept apart from InvoiceNo.
        /// </summary>
        public string SaleCode { get; set; }

        // Thời điểm bán.
        public DateTime SoldAt { get; set; }

        // Tên nhân viên bán.
        public string SellerName { get; set; }

        // Thông tin KH.
        public InvoiceCustomerInfo Customer { get; set; }

        // Tổng tiền trước giảm.
        public decimal Subtotal { get; set; }

        // Giảm (tiền thực tế, snapshot).
        public decimal DiscountAmount { get; set; }

        // Tổng cuối sau giảm.
        public decimal Total { get; set; }

        // Phương thức thanh toán.
        public List<string> PaymentMethods { get; set; } = new List<string>();

        // Các dòng hàng.
        public List<InvoiceItemInfo> Items { get; set; } = new List<InvoiceItemInfo>();

        // Chính sách bảo hành in trên hóa đơn.
        public string WarrantyPolicyText { get; set; }

        // Thời hạn bảo hành.
        public int WarrantyValueNew { get; set; }

        // Đơn vị bảo hành.
        public string WarrantyUnitNew { get; set; } = "month";
    }
}
