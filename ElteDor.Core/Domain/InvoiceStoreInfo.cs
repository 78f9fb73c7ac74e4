/*
 * Three plain holders that InvoiceData uses for its Store, Customer and Items fields.
 * InvoiceItemInfo keeps Qty, SalePrice and LineTotal as separate stored values; nothing here
 * computes LineTotal from the other two.
 */
namespace ElteDor.Core.Domain
{
    public class InvoiceStoreInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string TaxCode { get; set; }
        public string Website { get; set; }
    }

    public class InvoiceCustomerInfo
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Code { get; set; }
        public string Address { get; set; }
    }

    public class InvoiceItemInfo
    {
        public string Name { get; set; }
        public string Imei { get; set; }
        public int Qty { get; set; }
        public decimal SalePrice { get; set; }
        public decimal LineTotal { get; set; }
    }
}
