/*
 * Defines navigation entries as immutable key, title and group triples, and MenuCatalog lists them
 * in display order.
 */
using System.Collections.Generic;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// All three values are set once in the constructor, and no property has a setter.
    /// </summary>
    public class MenuItemDefinition
    {
        public string Key { get; }
        public string Title { get; }
        public string Group { get; }

        public MenuItemDefinition(string key, string title, string group)
        {
            Key = key;
            Title = title;
            Group = group;
        }
    }

    public static class MenuCatalog
    {
        /// <summary>
        /// Group names are stored as display text. Entries refer to these constants, so their Group
        /// strings match exactly.
        /// </summary>
        public const string GroupSales = "BÁN HÀNG";
        public const string GroupInventory = "KHO";
        public const string GroupDirectory = "DANH MỤC";
        public const string GroupReports = "BÁO CÁO";
        public const string GroupSystem = "HỆ THỐNG";

        /// <summary>
        /// Fourteen entries in five groups, with each group's entries next to each other. Grouping
        /// while walking the list therefore keeps the order shown. Key is the identifier and Title
        /// is the text shown to the user.
        /// </summary>
        public static readonly IReadOnlyList<MenuItemDefinition> Items = new List<MenuItemDefinition>
        {
            new("pos", "Bán hàng", GroupSales),
            new("sales_orders", "Đơn bán hàng", GroupSales),
            new("inventory", "Kho hàng", GroupInventory),
            new("stock_in", "Nhập hàng", GroupInventory),
            new("customers", "Khách hàng", GroupDirectory),
            new("sellers", "Người bán", GroupDirectory),
            new("suppliers", "Nhà cung cấp", GroupDirectory),
            new("warranty", "Bảo hành", GroupDirectory),
            new("panic_diagnosis", "Chẩn đoán Panic Log", GroupDirectory),
            new("reports", "Báo cáo", GroupReports),
            new("net_profit", "Lợi nhuận thuần", GroupReports),
            new("commission", "Lương - Hoa hồng", GroupReports),
            new("activity_log", "Lịch sử thao tác", GroupSystem),
            new("settings", "Cài đặt", GroupSystem),
        };
    }
}
