/*
 * Request and result shapes for recording a sale, plus exceptions for each failure case. Each
 * exception carries its user-facing Vietnamese message.
 */
using System;
using System.Collections.Generic;

namespace ElteDor.Core.Services
{
    public class SaleLineInput
    {
        /// <summary>
        /// Nullable, so a line can be given with or without an existing item id.
        /// </summary>
        public long? SaleItemId { get; set; }
        public long? ProductId { get; set; }
        public decimal SalePrice { get; set; }
        /// <summary>
        /// Nullable, so "no override" is distinct from an override of zero.
        /// </summary>
        public decimal? CostPriceOverride { get; set; }
        public string Imei { get; set; }
        public int? WarrantyMonths { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Defaults to 1 when the caller does not set it.
        /// </summary>
        public int Qty { get; set; } = 1;
    }

    public class SaleRequest
    {
        public long? SellerId { get; set; }
        public long? CustomerId { get; set; }
        public DateTime? SoldAt { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Both lists start empty, so they are never null unless a caller assigns null.
        /// </summary>
        public List<string> PaymentMethods { get; set; } = new List<string>();

        public string DiscountType { get; set; }
        public decimal DiscountValue { get; set; }

        public List<SaleLineInput> Lines { get; set; } = new List<SaleLineInput>();
    }

    public class SaleResult
    {
        public long SaleId { get; set; }
        public string SaleCode { get; set; }
        public decimal Total { get; set; }
    }

    public class EmptyCartException : Exception
    {
        public EmptyCartException() : base("Giỏ hàng trống.") { }
    }

    public class ProductMissingException : Exception
    {
        public ProductMissingException(string name) : base($"Sản phẩm \"{name}\" không còn trong kho (có thể vừa được bán/xóa) — tải lại trang để cập nhật.") { }
    }

    public class ExceedsStockException : Exception
    {
        /// <summary>
        /// Exposes the product id, so a caller can find the offending line without parsing the
        /// message.
        /// </summary>
        public long ProductId { get; }

        public ExceedsStockException(string name, int available, long productId) : base($"Sản phẩm \"{name}\" vượt tồn kho (còn {available}).")
        {
            ProductId = productId;
        }
    }

    public class SaleNotFoundException : Exception
    {
        public SaleNotFoundException() : base("Không tìm thấy đơn hàng.") { }
    }

    public class SaleAlreadyCancelledException : Exception
    {
        public SaleAlreadyCancelledException() : base("Đơn hàng đã được hủy trước đó, không thể hủy lại hoặc sửa.") { }
    }

    public class InvalidImeiException : Exception
    {
        public InvalidImeiException(string productName) : base($"IMEI của \"{productName}\" không hợp lệ — phải nhập đúng 15 số.") { }
    }
}
