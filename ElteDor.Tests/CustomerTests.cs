/*
 * Drives customer create, edit, delete and counts through the customer service, with a debt sale
 * linking one customer to sales. It also round-trips customers through the Excel export and
 * import. One exported file is imported twice: into the same database, where rows match by id and
 * update, and into a fresh one, where they are created.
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
    public class CustomerTests
    {
        [Fact]
        public void CustomersAreCreatedEditedDeletedAndCountedAndPhonesStayUnique()
        {
            using var db = new TestDatabase();
            var customers = new CustomerService(new CustomerRepository(db.Factory));
            var sales = new SalesService(db.Factory);
            var a = customers.Create(new Customer { Name = "Nguyễn Văn A", Phone = "0912345678" });
            var b = customers.Create(new Customer { Name = "Lê Văn B", Phone = "0987654321" });
            var part = TestProducts.Part(new ProductService(new ProductRepository(db.Factory)), 5);
            // Paying by debt is what makes this customer count as having debt below.
            sales.CreateSale(new SaleRequest { CustomerId = a.Id, PaymentMethods = { "debt" }, Lines = { new SaleLineInput { ProductId = part.Id, SalePrice = 150000m } } });

            a.Name = "Nguyễn Văn An";
            customers.Update("manager", a);
            // Phone numbers stay unique on both create and update, checked against the other
            // customers.
            Assert.Throws<DuplicateCustomerException>(() => customers.Create(new Customer { Name = "C", Phone = "0912345678" }));
            b.Phone = a.Phone;
            Assert.Throws<DuplicateCustomerException>(() => customers.Update("manager", b));

            Assert.Equal("Nguyễn Văn An", customers.ListPaginated("manager", 1, 20, "0912").Single().Name);
            // Both customers were created this month, only A has a debt sale, and A has exactly
            // one sale.
            Assert.Equal((2, 1, 1), (customers.CountNewThisMonth("manager"), customers.CountWithDebt("manager"), sales.CountByCustomer(a.Id)));
            customers.Delete("manager", b.Id);
            Assert.Equal(1, customers.Count("manager"));
        }

        [Fact]
        public void CustomerExcelExportImportsIntoAFreshDatabaseAndUpdatesByIdInTheSameOne()
        {
            using var db = new TestDatabase();
            var repository = new CustomerRepository(db.Factory);
            var customers = new CustomerService(repository);
            // Export lists newest first; the older customer B (id 2) comes second, so a fresh import
            // creates A as id 1 before B's row looks up id 2.
            customers.Create(new Customer { Name = "Nguyễn Văn A", Phone = "0912345678", Address = "Hà Nội", CreatedAt = new System.DateTime(2024, 2, 1) });
            customers.Create(new Customer { Name = "Lê Văn B", Phone = "0987654321", CreatedAt = new System.DateTime(2024, 1, 1) });
            var excel = new CustomerExcelService(customers, repository);
            var file = excel.Export("manager");

            // Both exported rows carry ids that exist in this database, so both are counted as
            // updates.
            Assert.Equal(2, excel.Import("manager", new MemoryStream(file)).UpdatedCount);

            using var fresh = new TestDatabase();
            var freshRepository = new CustomerRepository(fresh.Factory);
            var result = new CustomerExcelService(new CustomerService(freshRepository), freshRepository).Import("manager", new MemoryStream(file));

            // A fresh database has no such ids, so both rows are created and none are skipped;
            // name and address come through unchanged.
            Assert.Equal((2, 0), (result.CreatedCount, result.SkippedRows.Count));
            var imported = freshRepository.ListPaginated(1, 20).Single(c => c.Phone == "0912345678");
            Assert.Equal(("Nguyễn Văn A", "Hà Nội"), (imported.Name, imported.Address));
        }
    }
}
