/*
 * Builds a phone or a part through ProductService.CreateFromStockIn and returns the stored
 * product.
 */
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.Tests
{
    /// <summary>
    /// Products stocked in through ProductService.CreateFromStockIn, as the stock-in screen does.
    /// </summary>
    internal static class TestProducts
    {
        /// <summary>
        /// The phone has a fixed IMEI unless one is passed, and no quantity is set.
        /// </summary>
        public static Product Phone(ProductService service, string imei = "356789012345678") =>
            service.CreateFromStockIn(new Product { Type = "phone", Name = "iPhone 13", ModelGeneration = "A2633", Imei = imei, CostPrice = 9000000m, SalePrice = 10000000m }).Product;

        /// <summary>
        /// The part has the given quantity and sells at 150,000.
        /// </summary>
        public static Product Part(ProductService service, int quantity, string name = "Pin iPhone 13") =>
            service.CreateFromStockIn(new Product { Type = "part", Name = name, CostPrice = 100000m, SalePrice = 150000m, Quantity = quantity }).Product;
    }
}
