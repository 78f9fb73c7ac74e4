/*
 * Wraps a Product for display in the catalogue list and in the sale search results. Badge text,
 * icon key, a secondary detail line and stock text are all derived from Product.Type: "phone",
 * "service", or anything else, which is shown as an accessory. Neither class raises change
 * notifications, so each value is read again from the wrapped Product on access.
 */
using System.Collections.Generic;
using ElteDor.Core.Domain;

namespace ElteDor.App.ViewModels;

/// <summary>
/// Dòng danh mục sản phẩm: badge loại, thông số, tồn kho.
/// </summary>
public class ProductListRowViewModel
{
    public ProductListRowViewModel(Product product)
    {
        Product = product;
    }

    public Product Product { get; }

    /// <summary>
    /// Any type other than "phone" or "service", including "part" or null, gets the accessory
    /// label.
    /// </summary>
    public string TypeBadgeText => Product.Type switch { "phone" => "Điện thoại", "service" => "Dịch vụ", _ => "Phụ kiện" };

    /// <summary>Loại phone: capacity/color/IMEI gộp lại; phần kia: dùng SpecNote nguyên gốc.</summary>
    public string? MetaLine
    {
        get
        {
            if (Product.Type == "phone")
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Product.Capacity)) parts.Add(Product.Capacity!);
                if (!string.IsNullOrWhiteSpace(Product.Color)) parts.Add(Product.Color!);
                if (!string.IsNullOrWhiteSpace(Product.Imei)) parts.Add("IMEI " + ShortenImei(Product.Imei!));
                // Returns an empty string when capacity, color and IMEI are all blank.
                return string.Join(" · ", parts);
            }
            return Product.SpecNote;
        }
    }

    public bool IsUnlimitedStock => Product.Type == "service";
    /// <summary>
    /// Services are never out of stock. Other products count as out only at exactly 0, so a
    /// negative quantity is shown as the number.
    /// </summary>
    public bool IsOutOfStock => !IsUnlimitedStock && Product.Quantity == 0;
    public string StockLabel => IsOutOfStock ? "Hết" : IsUnlimitedStock ? "∞" : Product.Quantity.ToString();

    /// <summary>
    /// Strings of up to 8 characters are kept whole; longer ones keep the first 4 and last 3
    /// characters, so "123456789012345" becomes "1234…345".
    /// </summary>
    private static string ShortenImei(string imei) => imei.Length <= 8 ? imei : imei.Substring(0, 4) + "…" + imei.Substring(imei.Length - 3);
}

public class ProductSearchResultViewModel
{
    public ProductSearchResultViewModel(Product product)
    {
        Product = product;
    }

    public Product Product { get; }

    public string Name => Product.Name;
    public string IconKey => Product.Type switch { "phone" => "IconSmartphone", "service" => "IconWrench", _ => "IconPackage" };
    public string BadgeText => Product.Type switch { "phone" => "Điện thoại", "service" => "Dịch vụ", _ => "Phụ kiện" };

    /// <summary>Dòng phụ: phone -> IMEI; phần kia -> mô tả/thông số nguyên gốc, không cắt bớt.</summary>
    public string MetaLine => Product.Type == "phone" ? $"IMEI {Product.Imei} · {Product.SpecNote}" : $"{BadgeText} · {Product.SpecNote}";

    /// <summary>
    /// A missing sale price is shown as 0đ.
    /// </summary>
    public string PriceFormatted => $"{Product.SalePrice ?? 0:N0}đ";
    public int Stock => Product.Quantity;
}
