/*
 * Holds one sale header: optional seller and customer ids, and payment methods as a list that
 * starts empty. It keeps the discount type and value with the resulting amount, the subtotal and
 * total, and a Status that defaults to "completed".
 */
using System;
using System.Collections.Generic;
namespace ElteDor.Core.Domain {
    public class Sale {
        public long Id { get; set; }
        public string SaleCode { get; set; }
        public long? SellerId { get; set; }
        public long? CustomerId { get; set; }
        public List<string> PaymentMethods { get; set; } = new List<string>();
        public DateTime SoldAt { get; set; }
        public string Note { get; set; }
        public decimal Subtotal { get; set; }
        public string DiscountType { get; set; }
        public decimal DiscountValue { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Total { get; set; }
        public string Status { get; set; } = "completed";
        public DateTime CreatedAt { get; set; }
    }
}
