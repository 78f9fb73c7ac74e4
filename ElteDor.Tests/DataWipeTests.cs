/*
 * Fills the store with data: a manager account, store info, a customer, a seller, a supplier,
 * products, a sale, and monthly and daily expenses. It checks that the wipe service refuses a
 * wrong phrase and the staff role. With the exact phrase, every table listed is left empty, users
 * included.
 */
using System;
using System.Collections.Generic;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class DataWipeTests
    {
        [Fact]
        public void WipeEmptiesEveryTableItNamesOnlyWithTheExactPhrase()
        {
            using var db = new TestDatabase();
            var auth = new AuthService(new UserRepository(db.Factory));
            auth.CreateFirstManager("admin", "secret1", "Chủ cửa hàng");
            new SettingsService(new SettingsRepository(db.Factory)).SetStoreInfo("manager", new InvoiceStoreInfo { Name = "Cửa hàng A" });
            long customer = new CustomerService(new CustomerRepository(db.Factory)).Create(new Customer { Name = "Chị Hoa", Phone = "0912345678" }).Id;
            long seller = new SellerRepository(db.Factory).Insert(new Seller { Name = "Lan" });
            long supplier = new SupplierRepository(db.Factory).Insert(new Supplier { Name = "Kho sỉ" });
            var products = new ProductService(new ProductRepository(db.Factory));
            long part = products.CreateFromStockIn(new Product { Type = "part", Name = "Cáp sạc", CostPrice = 50_000m, Quantity = 3 }).Product.Id;
            products.CreateFromStockIn(new Product { Type = "phone", Name = "iPhone 12", CostPrice = 5_000_000m, SupplierId = supplier });
            new SalesService(db.Factory).CreateSale(new SaleRequest { SellerId = seller, CustomerId = customer, Lines = { new SaleLineInput { ProductId = part, SalePrice = 90_000m } } });
            var netProfit = new NetProfitService(db.Factory, new ExpensesRepository(db.Factory), new DailyExpenseRepository(db.Factory));
            netProfit.SaveExpenses("manager", new MonthlyExpenses { Month = "2024-03", Rent = 1m });
            netProfit.SaveDailyExpenses("manager", "2024-03", new Dictionary<int, decimal> { [5] = 150_000m });

            var wipe = new DataWipeService(db.Factory);
            // A near miss of the phrase throws ArgumentException.
            Assert.Throws<ArgumentException>(() => wipe.WipeAllData("manager", "xóa toàn bộ dữ liệu"));
            Assert.Throws<PermissionDeniedException>(() => wipe.WipeAllData("staff", DataWipeService.RequiredConfirmationPhrase));
            // Neither refused call removed data: the one sale is still there.
            Assert.Equal(1, RowCount(db, "sales"));

            wipe.WipeAllData("manager", DataWipeService.RequiredConfirmationPhrase);

            // The failure message is the table name, so a failed run points at the table that kept
            // rows.
            foreach (var table in new[] { "sale_items", "sales", "products", "sellers", "suppliers", "customers", "expenses_monthly", "expenses_daily", "warranty_settings", "license", "activity_log", "settings", "users" })
                Assert.True(RowCount(db, table) == 0, table);
            // No user remains, so HasAnyUser is back to false, as before CreateFirstManager ran.
            Assert.False(auth.HasAnyUser());
        }

        /// <summary>
        /// Counts rows through a new connection from the same factory. The table name goes straight
        /// into the SQL text, since SQL parameters can't stand for table names, so it takes only
        /// the fixed names above.
        /// </summary>
        private static long RowCount(TestDatabase db, string table)
        {
            using var connection = db.Factory.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {table};";
            return (long)command.ExecuteScalar();
        }
    }
}
