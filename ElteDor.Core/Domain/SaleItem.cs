/*
 * SaleId ties each line to its Sale. ProductIdSnapshot and WarrantyMonthsSnapshot are nullable, so
 * a line can have no product id or warranty. Qty and both price snapshots are always plain values.
 */
namespace ElteDor.Core.Domain
{
    // Một dòng hàng của đơn bán, lưu snapshot sản phẩm lúc bán.
    public class SaleItem
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public long? ProductIdSnapshot { get; set; }
        public string ProductType { get; set; }
        public string NameSnapshot { get; set; }
        public string ImeiSnapshot { get; set; }
        public string MetaSnapshot { get; set; }
        public string ProductSnapshotJson { get; set; }
        public string ServiceKindSnapshot { get; set; }
        public int? WarrantyMonthsSnapshot { get; set; }
        public string NoteSnapshot { get; set; }
        public int Qty { get; set; }
        public decimal CostPriceSnapshot { get; set; }
        public decimal SalePriceSnapshot { get; set; }
    }
}
