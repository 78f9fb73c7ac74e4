/*
 * Covers the product service from stock-in through inventory edits and deletes, and the Excel
 * round trip for products. Stock-in applies its own quantity and kind rules to phones, parts and
 * services. A duplicate name is refused with the existing product attached. The export test writes
 * a file from one database and imports it into a fresh one to check that the columns survive.
 */
using System.IO;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Excel;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class ProductTests
    {
        [Fact]
        public void StockInCreatesPhonePartAndServiceAddsStockAndRefusesDuplicateName()
        {
            using var db = new TestDatabase();
            var repository = new ProductRepository(db.Factory);
            var products = new ProductService(repository);

            // The phone is given a quantity of 3, but the assertion below expects it stored with
            // 1.
            var phone = products.CreateFromStockIn(new Product { Type = "phone", Name = "iPhone 13", Imei = "356789012345678", ModelGeneration = "A2633", CostPrice = 9000000m, Quantity = 3 }).Product;
            var part = products.CreateFromStockIn(new Product { Type = "part", Name = "Pin iPhone 13", CostPrice = 100000m, Quantity = 3 }).Product;
            var service = products.CreateFromStockIn(new Product { Type = "service", Name = "Thay màn hình" }).Product;
            // Adds to the existing part's stock: 3 + 2 = 5.
            products.AddStockToExistingPart(part.Id, 2);

            var storedPhone = repository.GetById(phone.Id);
            Assert.Equal(("A2633", 1), (storedPhone.ModelGeneration, storedPhone.Quantity));
            Assert.Equal(5, repository.GetById(part.Id).Quantity);
            // A service stocked in without a kind gets dich_vu.
            Assert.Equal("dich_vu", repository.GetById(service.Id).ServiceKind);
            // The name check trims and ignores case, so " pin iphone 13 " hits the existing part,
            // which the exception carries; nothing new is stored.
            var duplicate = Assert.Throws<DuplicateProductNameException>(() =>
                products.CreateFromStockIn(new Product { Type = "part", Name = " pin iphone 13 ", CostPrice = 1m }));
            Assert.Equal(part.Id, duplicate.ExistingProduct.Id);
            Assert.Equal(3, repository.Count());
        }

        [Fact]
        public void InventoryListsFiltersStatsEditsAndDeletes()
        {
            using var db = new TestDatabase();
            var repository = new ProductRepository(db.Factory);
            var products = new ProductService(repository);
            var phone = TestProducts.Phone(products);
            var part = TestProducts.Part(products, 2);
            var phoneCase = TestProducts.Part(products, 1, "Ốp lưng");

            // Order isn't assumed, so the ids are sorted before comparing.
            Assert.Equal(new[] { part.Id, phoneCase.Id }, products.ListPaginated("manager", 1, 20, typeFilter: "part").Select(p => p.Id).OrderBy(id => id));
            Assert.Equal(9200000m, products.GetInventoryStats("manager", "iPhone").TotalInventoryValue);

            // Renaming the case and setting its quantity to 0 moves it out of stock.
            products.UpdateFromInventory("manager", new Product { Id = phoneCase.Id, Type = "part", Name = "Ốp lưng trong", CostPrice = 50000m, Quantity = 0 });
            products.Delete("manager", phone.Id);

            var stats = products.GetInventoryStats("manager");
            // After the phone is deleted, two parts remain, one with stock and one without.
            Assert.Equal((2, 1, 1), (stats.TotalProducts, stats.InStockCount, stats.OutOfStockCount));
            Assert.Equal("Ốp lưng trong", products.ListPaginated("manager", 1, 20, stockFilter: "out_of_stock").Single().Name);
        }

        [Fact]
        public void ProductExcelExportImportsIntoAFreshDatabase()
        {
            byte[] file;
            using (var db = new TestDatabase())
            {
                var products = new ProductService(new ProductRepository(db.Factory));
                TestProducts.Phone(products);
                TestProducts.Part(products, 4);
                products.CreateFromStockIn(new Product { Type = "service", Name = "Ép kính", ServiceKind = "ho_tro_khac", SalePrice = 300000m });
                // The export is taken before the first database is disposed; only the bytes are
                // kept.
                file = new ProductExcelService(products, new ProductRepository(db.Factory), new SupplierRepository(db.Factory)).Export("manager");
            }

            using var fresh = new TestDatabase();
            var repository = new ProductRepository(fresh.Factory);
            var result = new ProductExcelService(new ProductService(repository), repository, new SupplierRepository(fresh.Factory)).Import("manager", new MemoryStream(file));

            // Every row imports, and model generation, IMEI, part quantity, service kind and sale
            // price come through unchanged.
            Assert.Empty(result.SkippedRows);
            var byName = repository.ListPaginated(1, 20).ToDictionary(p => p.Name);
            Assert.Equal(3, byName.Count);
            Assert.Equal(("A2633", "356789012345678"), (byName["iPhone 13"].ModelGeneration, byName["iPhone 13"].Imei));
            Assert.Equal(4, byName["Pin iPhone 13"].Quantity);
            Assert.Equal(("ho_tro_khac", 300000m), (byName["Ép kính"].ServiceKind, byName["Ép kính"].SalePrice));
        }
    }
}
