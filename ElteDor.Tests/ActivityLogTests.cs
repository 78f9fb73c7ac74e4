/*
 * Checks the activity log that services write as they work. Four actions by the product, customer
 * and net-profit services each leave one entry. The log service then lists them newest first,
 * counts them, filters them by module, action or free text, and pages them. It refuses the staff
 * role.
 */
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class ActivityLogTests
    {
        [Fact]
        public void EntriesRecordedByServicesAreListedFilteredAndPaged()
        {
            using var db = new TestDatabase();
            var products = new ProductService(new ProductRepository(db.Factory));
            long part = products.CreateFromStockIn(new Product { Type = "part", Name = "Cáp sạc", CostPrice = 50_000m, Quantity = 3 }).Product.Id;
            new CustomerService(new CustomerRepository(db.Factory)).Create(new Customer { Name = "Chị Hoa", Phone = "0912345678" });
            new NetProfitService(db.Factory, new ExpensesRepository(db.Factory), new DailyExpenseRepository(db.Factory))
                .SaveExpenses("manager", new MonthlyExpenses { Month = "2024-03", Rent = 1m });
            products.Delete("manager", part);

            var log = new ActivityLogService(db.Factory);
            var all = log.ListPaginated("manager", 1);
            Assert.Equal(4, log.Count("manager"));
            Assert.Equal(new[] { "product", "net_profit", "customer", "product" }, all.Select(e => e.Module));
            Assert.Equal("delete", all[0].Action);

            Assert.Equal(2, log.Count("manager", module: "product"));
            // Module and action filters combine to leave only the product create, and its message
            // carries the product name.
            var created = Assert.Single(log.ListPaginated("manager", 1, module: "product", action: "create"));
            Assert.Contains("Cáp sạc", created.Message);
            Assert.Equal("customer", Assert.Single(log.ListPaginated("manager", 1, search: "Chị Hoa")).Module);
            // At three entries per page, page 2 holds only the fourth and oldest entry, which is
            // the product create.
            Assert.Equal("product", Assert.Single(log.ListPaginated("manager", 2, 3)).Module);
            Assert.Throws<PermissionDeniedException>(() => log.Count("staff"));
        }
    }
}
