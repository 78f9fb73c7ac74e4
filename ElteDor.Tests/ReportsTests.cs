/*
 * Checks the reports, net profit and commission services on a fixed pair of sales from one helper.
 * The expected figures follow from that data. They cover March revenue and gross profit, the bill
 * discount spread over lines by type, and expenses subtracted month by month. They also cover
 * per-type commission rates plus a base salary per seller.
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
    public class ReportsTests
    {
        /// <summary>
        /// A custom range covering all of March 2024, which holds only the first sale.
        /// </summary>
        private static readonly ReportFilters March = new ReportFilters { DateRange = "custom", DateFrom = "2024-03-01", DateTo = "2024-03-31" };

        /// <summary>
        /// March: a phone, two parts and a service sold by one seller with a 100,000 discount, part
        /// paid by debt (total 6,600,000, cost 5,250,000). April: one part sold below the
        /// commission threshold, no seller.
        /// </summary>
        private static long MakeSales(TestDatabase db)
        {
            // The part is stocked with 5 so both sales, three units in all, can draw from it.
            var products = new ProductService(new ProductRepository(db.Factory));
            long phone = products.CreateFromStockIn(new Product { Type = "phone", Name = "iPhone 12", CostPrice = 5_000_000m }).Product.Id;
            long part = products.CreateFromStockIn(new Product { Type = "part", Name = "Ốp lưng", CostPrice = 100_000m, Quantity = 5 }).Product.Id;
            long service = products.CreateFromStockIn(new Product { Type = "service", Name = "Thay pin" }).Product.Id;
            long seller = new SellerRepository(db.Factory).Insert(new Seller { Name = "Lan" });

            var sales = new SalesService(db.Factory);
            // The service was stocked without a cost price, so its line gives a cost of 50,000 to
            // use instead.
            sales.CreateSale(new SaleRequest
            {
                SellerId = seller, SoldAt = new DateTime(2024, 3, 10, 10, 0, 0), PaymentMethods = { "cash", "debt" },
                DiscountType = "amount", DiscountValue = 100_000m,
                Lines =
                {
                    new SaleLineInput { ProductId = phone, SalePrice = 6_000_000m },
                    new SaleLineInput { ProductId = part, SalePrice = 200_000m, Qty = 2 },
                    new SaleLineInput { ProductId = service, SalePrice = 300_000m, CostPriceOverride = 50_000m },
                }
            });
            sales.CreateSale(new SaleRequest
            {
                SoldAt = new DateTime(2024, 4, 2, 9, 0, 0), PaymentMethods = { "cash" },
                Lines = { new SaleLineInput { ProductId = part, SalePrice = 130_000m } }
            });
            // The seller id is returned for the commission test.
            return seller;
        }

        [Fact]
        public void ReportSummarisesSalesInRangeAndDeleteByRangeRemovesThem()
        {
            using var db = new TestDatabase();
            MakeSales(db);
            var reports = new ReportsService(db.Factory);

            var summary = reports.Query("manager", March);
            // The subtotal is 6,000,000 + 400,000 + 300,000 = 6,700,000. Less the 100,000 discount
            // gives 6,600,000, and minus the 5,250,000 cost leaves 1,350,000. The whole bill
            // counts as debt since debt is among its payment methods.
            Assert.Equal(6_600_000m, summary.Revenue);
            Assert.Equal(1_350_000m, summary.GrossProfit);
            Assert.Equal(1, summary.OrderCount);
            Assert.Equal(6_600_000m, summary.DebtTotal);
            // The part line's quantity of 2 makes it the top seller.
            Assert.Equal("Ốp lưng", summary.TopSelling[0].Name);
            // The bill discount is spread over the lines by their share of the subtotal.
            var phone = summary.QtyByType["phone"];
            // The phone's share of the discount is 100,000 × 6,000,000 / 6,700,000 ≈ 89,552. That
            // leaves revenue of 5,910,448 and profit of 910,448 over its 5,000,000 cost. Parts
            // take ≈ 5,970 and the service ≈ 4,478, and the three revenues add back up to
            // 6,600,000.
            Assert.Equal((1, 5_910_448m, 910_448m), (phone.Qty, phone.Revenue, phone.Profit));
            var part = summary.QtyByType["part"];
            Assert.Equal((2, 394_030m, 194_030m), (part.Qty, part.Revenue, part.Profit));
            var service = summary.QtyByType["service"];
            Assert.Equal((1, 295_522m, 245_522m), (service.Qty, service.Revenue, service.Profit));

            // A type filter narrows the figures but not the per-type stats.
            var phonesOnly = reports.Query("manager", new ReportFilters { DateRange = "custom", DateFrom = "2024-03-01", DateTo = "2024-03-31", Type = "phone" });
            Assert.Equal(5_910_448m, phonesOnly.Revenue);
            Assert.Equal(2, phonesOnly.QtyByType["part"].Qty);

            // With no dates given, the custom range is refused with ArgumentException and nothing
            // is deleted, as the count of 1 on the next line shows.
            Assert.Throws<ArgumentException>(() => reports.DeleteByRange("manager", new ReportFilters { DateRange = "custom" }));
            Assert.Equal(1, reports.DeleteByRange("manager", March));
            Assert.Equal(0, reports.Query("manager", March).OrderCount);
            // A range with only a start date runs open-ended, picking up the April sale's 130,000.
            Assert.Equal(130_000m, reports.Query("manager", new ReportFilters { DateRange = "custom", DateFrom = "2024-04-01" }).Revenue);
        }

        [Fact]
        public void NetProfitIsGrossProfitMinusSavedMonthlyAndDailyExpenses()
        {
            using var db = new TestDatabase();
            MakeSales(db);
            var service = new NetProfitService(db.Factory, new ExpensesRepository(db.Factory), new DailyExpenseRepository(db.Factory));

            service.SaveExpenses("manager", new MonthlyExpenses { Month = "2024-03", Rent = 500_000m, Electricity = 100_000m });
            service.SaveDailyExpenses("manager", "2024-03", new Dictionary<int, decimal> { [1] = 20_000m, [2] = 30_000m, [3] = 0m });

            // Rent 500,000 + electricity 100,000 = 600,000.
            Assert.Equal(600_000m, service.GetExpenses("manager", "2024-03").Total);
            // The zero for day 3 isn't stored.
            Assert.Equal(new[] { 1, 2 }, service.GetDailyExpenses("manager", "2024-03").Keys.OrderBy(d => d));
            Assert.Equal(1_350_000m, service.GetGrossProfitForMonth("manager", "2024-03"));
            // 1,350,000 − 600,000 − (20,000 + 30,000) = 700,000.
            Assert.Equal(700_000m, service.GetNetProfitForMonth("manager", "2024-03"));

            // The screen saves every day of the month, so a day cleared to 0 drops out.
            service.SaveDailyExpenses("manager", "2024-03", new Dictionary<int, decimal> { [1] = 0m, [2] = 30_000m });
            // With day 1 cleared: 1,350,000 − 600,000 − 30,000 = 720,000.
            Assert.Equal(720_000m, service.GetNetProfitForMonth("manager", "2024-03"));
        }

        [Fact]
        public void CommissionFollowsSettingsByTypeAndAddsBaseSalary()
        {
            using var db = new TestDatabase();
            long seller = MakeSales(db);
            var service = new CommissionService(db.Factory, new SettingsRepository(db.Factory), new SellerRepository(db.Factory));

            // Rates are amounts per unit sold of each type, not percentages.
            service.SetSettings("manager", new CommissionSettings { PhoneRate = 150_000m, PartRate = 10_000m, ServiceRate = 40_000m });
            service.SetSellerBaseSalary("manager", seller, 7_000_000m);

            var row = Assert.Single(service.QueryByMonth("manager", "2024-03"));
            Assert.Equal("Lan", row.SellerName);
            Assert.Equal((1, 150_000m), (row.PhoneCount, row.PhoneCommission));
            Assert.Equal((2, 20_000m), (row.PartCount, row.PartCommission));
            Assert.Equal((1, 40_000m), (row.ServiceCount, row.ServiceCommission));
            // The commission is 150,000 + 2 × 10,000 + 40,000 = 210,000, plus the 7,000,000 base
            // salary.
            Assert.Equal(7_210_000m, row.TotalWithSalary);

            // A part sold at no more than the profit threshold earns nothing.
            Assert.Equal(0m, Assert.Single(service.QueryByMonth("manager", "2024-04")).Total);
            // Staff may not read commissions.
            Assert.Throws<PermissionDeniedException>(() => service.QueryByMonth("staff", "2024-03"));
        }
    }
}
