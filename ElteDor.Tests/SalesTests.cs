/*
 * Runs the sales flow against a fresh temporary SQLite file for each test instance. Products are
 * stocked in through ProductService and sold through SalesService, and stock is read back straight
 * from ProductRepository. The Sell helper gives every sale a 10 percent discount. The tests check
 * totals, stock that is taken and put back, order filters, edits and invoice lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class SalesTests : IDisposable
    {
        private readonly TestDatabase _db = new TestDatabase();
        /// <summary>
        /// Held apart from ProductService so the assertions read stored quantities directly.
        /// </summary>
        private readonly ProductRepository _productRepository;
        private readonly ProductService _products;
        private readonly CustomerService _customers;
        private readonly SalesService _sales;

        public SalesTests()
        {
            _productRepository = new ProductRepository(_db.Factory);
            _products = new ProductService(_productRepository);
            _customers = new CustomerService(new CustomerRepository(_db.Factory));
            _sales = new SalesService(_db.Factory);
        }

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// The line is priced at the product's sale price, or at 0 when the product has none.
        /// </summary>
        private static SaleLineInput Line(Product p, int qty = 1) =>
            new SaleLineInput { ProductId = p.Id, Qty = qty, SalePrice = p.SalePrice ?? 0m };

        /// <summary>
        /// Every sale made here gets a 10 percent discount. customerId and methods may be null.
        /// </summary>
        private SaleResult Sell(long? customerId, List<string> methods, params SaleLineInput[] lines) =>
            _sales.CreateSale(new SaleRequest { CustomerId = customerId, PaymentMethods = methods, DiscountType = "percent", DiscountValue = 10m, Lines = lines.ToList() });

        [Fact]
        public void PosSaleTakesStockAndStoresTotalsAndRefusesMoreThanStock()
        {
            var phone = TestProducts.Phone(_products);
            var part = TestProducts.Part(_products, 5);
            var customer = _customers.Create(new Customer { Name = "Nguyễn Văn A", Phone = "0912345678" });

            // The subtotal is 10,000,000 for the phone plus 2 x 150,000 for the part, which makes
            // 10,300,000. Ten percent off is 1,030,000, which leaves 9,270,000.
            var result = Sell(customer.Id, new List<string> { "cash", "transfer" }, Line(phone), Line(part, 2));

            var sale = _sales.GetById(result.SaleId);
            Assert.Equal(10300000m, sale.Subtotal);
            Assert.Equal(1030000m, sale.DiscountAmount);
            Assert.Equal(9270000m, sale.Total);
            Assert.Equal(new[] { "cash", "transfer" }, sale.PaymentMethods);
            Assert.Equal(customer.Id, sale.CustomerId);
            Assert.Equal(2, _sales.GetItems(result.SaleId).Count);
            // GetById no longer returns the sold phone, and the part falls from 5 to 3.
            Assert.Null(_productRepository.GetById(phone.Id));
            Assert.Equal(3, _productRepository.GetById(part.Id).Quantity);

            // Both requests ask for 4 when 3 are left. The second splits the 4 over two lines, so
            // the check has to add up lines for the same product. Stock stays at 3, so a refused
            // sale takes nothing.
            Assert.Throws<ExceedsStockException>(() => Sell(null, null, Line(part, 4)));
            Assert.Throws<ExceedsStockException>(() => Sell(null, null, Line(part, 2), Line(part, 2)));
            Assert.Equal(3, _productRepository.GetById(part.Id).Quantity);
        }

        [Fact]
        public void OrdersAreListedByFiltersAndCancelPutsStockBackOnce()
        {
            var phone = TestProducts.Phone(_products);
            var part = TestProducts.Part(_products, 5);
            var customer = _customers.Create(new Customer { Name = "Trần Thị B", Phone = "0912345678" });
            var phoneSale = Sell(customer.Id, new List<string> { "transfer" }, Line(phone), Line(part, 2));
            var partSale = Sell(null, new List<string> { "cash" }, Line(part));

            // Only the phone sale matches the "Trần" search, the "today" and "transfer" filters
            // and the phone type together.
            Assert.Equal(new[] { phoneSale.SaleId }, _sales.ListPaginated(1, 20, "Trần", "today", "transfer", type: "phone").Select(s => s.Id));
            Assert.Equal(new[] { partSale.SaleId }, _sales.ListPaginated(1, 20, paymentMethod: "cash").Select(s => s.Id));
            // Both sales have a part line, so the part type counts 2.
            Assert.Equal(2, _sales.Count(type: "part"));

            _sales.CancelSale("manager", phoneSale.SaleId);

            Assert.Equal("cancelled", _sales.GetById(phoneSale.SaleId).Status);
            // Part stock was 5, less 2 and less 1, so 2. Cancelling puts back 2, which gives 4.
            // The phone is still found by IMEI with its data unchanged.
            Assert.Equal(4, _productRepository.GetById(part.Id).Quantity);
            Assert.Equal("A2633", _productRepository.FindByImei(phone.Imei).ModelGeneration);
            // A second cancel is refused and stock stays at 4.
            Assert.Throws<SaleAlreadyCancelledException>(() => _sales.CancelSale("manager", phoneSale.SaleId));
            Assert.Equal(4, _productRepository.GetById(part.Id).Quantity);
        }

        [Fact]
        public void EditRaisingAKeptPartLineAndAddingTheSamePartTakesStockForBoth()
        {
            var part = TestProducts.Part(_products, 5);
            var sale = Sell(null, null, Line(part, 2));
            var item = _sales.GetItems(sale.SaleId).Single();

            // The kept line, matched by SaleItemId, goes from 2 to 3, and a new line adds 1 more.
            // That is 4 sold, so stock falls from 5 to 1.
            _sales.UpdateSale("manager", sale.SaleId, new SaleRequest
            {
                Lines = { new SaleLineInput { SaleItemId = item.Id, Qty = 3, SalePrice = 150000m }, Line(part) }
            });

            Assert.Equal(1, _productRepository.GetById(part.Id).Quantity);
            Assert.Equal(4, _sales.GetItems(sale.SaleId).Sum(i => i.Qty));
        }

        [Fact]
        public void InvoiceLinesCarryStoreItemsDiscountAndTotal()
        {
            var settings = new SettingsService(new SettingsRepository(_db.Factory));
            settings.SetStoreInfo("manager", new InvoiceStoreInfo { Name = "Cửa hàng A" });
            var invoices = new InvoiceService(_sales, new SellerRepository(_db.Factory), new CustomerRepository(_db.Factory), settings, new WarrantySettingsRepository(_db.Factory));
            var part = TestProducts.Part(_products, 5);
            var sale = Sell(null, null, Line(part, 2));

            // 2 x 150,000 is 300,000. Ten percent off is 30,000, which gives 270,000.
            var lines = invoices.BuildInvoiceLines(sale.SaleId);

            Assert.Equal("Cửa hàng A", lines[0].Text);
            Assert.Contains(lines, l => l.Text == "Pin iPhone 13");
            Assert.Contains(lines, l => l.Text == "2 x 150,000" && l.RightText == "300,000đ");
            Assert.Contains(lines, l => l.Text == "Giảm giá" && l.RightText == "-30,000đ");
            Assert.Contains(lines, l => l.Text == "TỔNG THU" && l.RightText == "270,000đ");
        }
    }
}
