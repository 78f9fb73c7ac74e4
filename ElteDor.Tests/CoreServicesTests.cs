/*
 * Exercises the seller, supplier, user, SMC code and warranty services against a throwaway
 * database that each test builds. Two helpers stock products in and sell them through the sales
 * service, so the tests can check real rows. These rows show what happens when a seller or
 * supplier is deleted, a sale is cancelled or a phone is sold. Each test also checks the role or
 * input rules its service keeps.
 */
using System;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class CoreServicesTests
    {
        /// <summary>
        /// Returns the stored product, whose Id the later calls need.
        /// </summary>
        private static Product StockIn(TestDatabase db, Product product) =>
            new ProductService(new ProductRepository(db.Factory)).CreateFromStockIn(product).Product;

        /// <summary>
        /// Sells a single line at 100000 and returns the new sale id; seller, customer and sale
        /// time stay null unless given.
        /// </summary>
        private static long Sell(TestDatabase db, long productId, long? sellerId = null, long? customerId = null, DateTime? soldAt = null) =>
            new SalesService(db.Factory).CreateSale(new SaleRequest
            {
                SellerId = sellerId,
                CustomerId = customerId,
                SoldAt = soldAt,
                Lines = { new SaleLineInput { ProductId = productId, SalePrice = 100000 } },
            }).SaleId;

        [Fact]
        public void SellerDeletedKeepsItsOrderAndStaffIsRefused()
        {
            using var db = new TestDatabase();
            var sellers = new SellerService(new SellerRepository(db.Factory));
            var seller = new Seller { Name = "Lan", Branch = "Quận 1" };
            sellers.Create("manager", seller);
            // Create fills in seller.Id. The search term "quận 1" finds the branch "Quận 1", so
            // the search ignores case.
            Assert.Equal("Lan", sellers.ListPaginated("manager", 1, 20, "quận 1").Single().Name);
            var part = StockIn(db, new Product { Type = "part", Name = "Ốp lưng", CostPrice = 10000, Quantity = 5 });
            long saleId = Sell(db, part.Id, seller.Id);

            Assert.Throws<PermissionDeniedException>(() => sellers.Delete("staff", seller.Id));
            Assert.Equal(1, sellers.CountRelatedSales("manager", seller.Id));
            // Deleting a seller that has a sale is allowed: the sale stays and only its seller
            // link is cleared, as the last assertion shows.
            sellers.Delete("manager", seller.Id);

            Assert.Empty(sellers.ListAllForDropdown());
            Assert.Null(new SalesService(db.Factory).GetById(saleId).SellerId);
        }

        [Fact]
        public void SupplierDeletedKeepsItsLinkedProduct()
        {
            using var db = new TestDatabase();
            var suppliers = new SupplierService(new SupplierRepository(db.Factory));
            var supplier = new Supplier { Name = "NCC Minh" };
            suppliers.Create("manager", supplier);
            var part = StockIn(db, new Product { Type = "part", Name = "Pin", CostPrice = 10000, Quantity = 2, SupplierId = supplier.Id });

            Assert.Equal(1, suppliers.CountRelatedProducts("manager", supplier.Id));
            suppliers.Delete("manager", supplier.Id);

            Assert.Equal(0, suppliers.Count("manager"));
            // As with sellers, the product outlives its supplier, with its supplier link set to
            // null.
            Assert.Null(new ProductRepository(db.Factory).GetById(part.Id).SupplierId);
        }

        [Fact]
        public void EmployeeIsCreatedEditedAndResetAndTheLastManagerIsKept()
        {
            using var db = new TestDatabase();
            var repository = new UserRepository(db.Factory);
            var auth = new AuthService(repository);
            var users = new UserManagementService(repository, auth);
            var boss = auth.CreateFirstManager("admin", "secret1", "Chủ");

            var employee = users.CreateEmployee("manager", "nv1", "matkhau", "Nhân viên", "staff");
            // A three-character password is refused with AuthException, while the seven-character
            // ones used elsewhere pass.
            Assert.Throws<AuthException>(() => users.CreateEmployee("manager", "nv2", "123", "X", "staff"));
            users.UpdateUser("manager", employee.Id, "Nhân viên Một", "staff", true);
            Assert.Equal("Nhân viên Một", users.ListUsers("manager").Single(u => u.Id == employee.Id).DisplayName);
            Assert.NotNull(auth.Authenticate("nv1", "matkhau"));

            users.ResetPassword("manager", employee.Id, "moimoi1");
            Assert.Null(auth.Authenticate("nv1", "matkhau"));
            Assert.NotNull(auth.Authenticate("nv1", "moimoi1"));

            // The boss is the only manager. Demoting it to staff is refused, and so is passing
            // false as the last argument, and its role stays manager.
            Assert.Throws<AuthException>(() => users.UpdateUser("manager", boss.Id, "Chủ", "staff", true));
            Assert.Throws<AuthException>(() => users.UpdateUser("manager", boss.Id, "Chủ", "manager", false));
            Assert.Equal("manager", repository.GetById(boss.Id).Role);
        }

        [Fact]
        public void SmcCodeIsAddedAndFoundByItsDecimalCode()
        {
            using var db = new TestDatabase();
            var smc = new SmcCodeService(new SmcSensorCodeRepository(db.Factory));
            smc.Add("manager", new SmcSensorCode { DeviceModel = "iPhone 12", HexCode = "0x404", ComponentName = "Cảm biến nhiệt pin" });

            // ParseCode trims the spaces and reads plain digits as decimal: 1028 = 4 × 256 + 4 =
            // 0x404, which ToHexDisplay writes as 0x404.
            Assert.Equal("0x404", SmcCodeService.ToHexDisplay(SmcCodeService.ParseCode(" 1028 ")));
            Assert.Equal("Cảm biến nhiệt pin", smc.Lookup("manager", "1028", "iPhone 12").Single().ComponentName);
            // Lookup accepts the hex form as well, and a null model matches any device model; a
            // different model finds nothing.
            Assert.Single(smc.Lookup("manager", "0x404", null));
            Assert.Empty(smc.Lookup("manager", "1028", "iPhone 13"));

            Assert.Throws<SmcCodeParseException>(() => SmcCodeService.ParseCode(" "));
            Assert.Throws<SmcCodeParseException>(() => SmcCodeService.ParseCode("12G"));
            // A code without a component name is refused and not stored, so the list still holds
            // one entry.
            Assert.Throws<ArgumentException>(() => smc.Add("manager", new SmcSensorCode { DeviceModel = "iPhone 12", HexCode = "0x405" }));
            Assert.Single(smc.ListAll("manager"));
        }

        [Fact]
        public void SoldPhoneIsListedUnderWarrantyWithItsExpiry()
        {
            using var db = new TestDatabase();
            var warrantySettings = new WarrantySettingsRepository(db.Factory);
            // Warranty for phones in old condition is set to 30 days. Phones without a
            // ConditionStatus get the service's default, which the last assertion expects to be 12
            // months.
            warrantySettings.SetDuration("old", 30, "day");
            var warranty = new WarrantyService(db.Factory, warrantySettings);
            var customer = new CustomerService(new CustomerRepository(db.Factory)).Create(new Customer { Name = "Bình", Phone = "0912345678" });
            var oldPhone = StockIn(db, new Product { Type = "phone", Name = "iPhone 12", ConditionStatus = "old", Imei = "356789012345678", CostPrice = 5000000 });
            Sell(db, oldPhone.Id, customerId: customer.Id, soldAt: new DateTime(2024, 1, 15, 10, 0, 0));
            var newPhone = StockIn(db, new Product { Type = "phone", Name = "iPhone 15", Imei = "356789012345679", CostPrice = 15000000 });
            Sell(db, newPhone.Id);
            var cancelledPhone = StockIn(db, new Product { Type = "phone", Name = "iPhone 13", Imei = "356789012345670", CostPrice = 9000000 });
            // The cancelled sale is left out, so only the two completed phone sales count.
            new SalesService(db.Factory).CancelSale("manager", Sell(db, cancelledPhone.Id));

            Assert.Equal(2, warranty.Count("manager"));
            // The customer's phone number finds the old phone. 15/01/2024 plus 30 days is
            // 14/02/2024, long past, so the row is inactive and shows the expired label.
            var row = warranty.ListPaginated("manager", 1, 20, "0912345678").Single();
            Assert.Equal(("iPhone 12", "Cũ", "15/01/2024", "14/02/2024", false, "Hết hạn"),
                (row.Name, row.ConditionLabel, row.SoldAtLabel, row.ExpiryLabel, row.IsActive, row.TimeLeftLabel));
            // An IMEI fragment also works as a search term; the phone sold today stays under
            // warranty until a year from today.
            var fresh = warranty.ListPaginated("manager", 1, 20, "345679").Single();
            Assert.True(fresh.IsActive);
            Assert.Equal(DateTime.Today.AddMonths(12).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), fresh.ExpiryLabel);
        }
    }
}
