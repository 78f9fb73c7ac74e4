/*
 * Plain data shapes for stock and sales reports. InventoryStats holds product counts and stock
 * value. ReportFilters carries report query values, with dates kept as strings and an optional
 * seller id. ReportSummary gathers totals, a per-day chart, a ranked top-selling list and
 * quantity, revenue and profit per product type.
 */
using System.Collections.Generic;

namespace ElteDor.Core.Domain
{
    public class InventoryStats
    {
        public int TotalProducts { get; set; }
        public decimal TotalInventoryValue { get; set; }
        public int InStockCount { get; set; }
        public int OutOfStockCount { get; set; }
    }

    public class ReportFilters
    {
        public string Type { get; set; }
        public string DateRange { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public long? SellerId { get; set; }
        public string Payment { get; set; }
    }

    public class DailyChartPoint
    {
        public string Date { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
    }

    public class TopSellingItem
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
        public int Percent { get; set; }
    }

    public class ProductTypeStats
    {
        public int Qty { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
    }

    public class ReportSummary
    {
        public decimal Revenue { get; set; }
        public decimal GrossProfit { get; set; }
        public int OrderCount { get; set; }
        public decimal DebtTotal { get; set; }
        public int DebtCount { get; set; }
        /// <summary>
        /// Chart and TopSelling start as empty lists, so a new summary can be filled with Add
        /// without a null check.
        /// </summary>
        public List<DailyChartPoint> Chart { get; set; } = new List<DailyChartPoint>();
        public List<TopSellingItem> TopSelling { get; set; } = new List<TopSellingItem>();
        /// <summary>
        /// Starts with zeroed entries for "phone", "part" and "service", so those keys can be read
        /// or updated without adding them first.
        /// </summary>
        public Dictionary<string, ProductTypeStats> QtyByType { get; set; } = new Dictionary<string, ProductTypeStats>
        {
            { "phone", new ProductTypeStats() },
            { "part", new ProductTypeStats() },
            { "service", new ProductTypeStats() }
        };
    }
}
