/*
 * An exception for a product name clash that carries the existing product; the product's name and
 * SKU appear in its message.
 */
using System;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class DuplicateProductNameException : Exception
    {
        public Product ExistingProduct { get; }

        public DuplicateProductNameException(Product existingProduct)
            : base($"Đã có sản phẩm cùng loại tên \"{existingProduct.Name}\" (mã {existingProduct.Sku}). Vui lòng sửa dòng cũ (cộng thêm số lượng) thay vì tạo mới.")
        {
            ExistingProduct = existingProduct;
        }
    }
}
