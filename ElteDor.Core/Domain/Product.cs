/*
 * Stores one catalog item. The Excel service maps Type through the codes phone, part and service.
 * CostPrice, SalePrice and SupplierId are nullable, so a price or supplier can be absent.
 */
using System;
namespace ElteDor.Core.Domain {
    public class Product {
        public long Id { get; set; }
        public string Sku { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Capacity { get; set; }
        public string Color { get; set; }
        public string ConditionStatus { get; set; }
        public string SpecNote { get; set; }
        public string Imei { get; set; }
        public string ModelGeneration { get; set; }
        public string ServiceKind { get; set; }
        public decimal? CostPrice { get; set; }
        public decimal? SalePrice { get; set; }
        public long? SupplierId { get; set; }
        public int Quantity { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
