/*
 * Builds the print lines for one sale, and only reads data. The sale is fetched first because
 * everything after it, including the seller and customer lookups, depends on its ids. The other
 * lookups are independent of each other, and all of them feed one InvoiceData that
 * InvoiceContentBuilder.Build turns into the ordered lines.
 */
using System.Collections.Generic;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Gathers a sale, its items, the store settings, the seller, the customer and the warranty
    /// duration, then hands the result to InvoiceContentBuilder.
    /// </summary>
    public class InvoiceService
    {
        private readonly SalesService _salesService;
        private readonly SellerRepository _sellerRepository;
        private readonly CustomerRepository _customerRepository;
        private readonly SettingsService _settingsService;
        private readonly WarrantySettingsRepository _warrantySettingsRepository;

        public InvoiceService(
            SalesService salesService,
            SellerRepository sellerRepository,
            CustomerRepository customerRepository,
            SettingsService settingsService,
            WarrantySettingsRepository warrantySettingsRepository)
        {
            _salesService = salesService;
            _sellerRepository = sellerRepository;
            _customerRepository = customerRepository;
            _settingsService = settingsService;
            _warrantySettingsRepository = warrantySettingsRepository;
        }

        public List<InvoiceLine> BuildInvoiceLines(long saleId)
        {
            // An unknown sale id throws instead of printing an empty invoice.
            var sale = _salesService.GetById(saleId) ?? throw new SaleNotFoundException();
            var items = _salesService.GetItems(saleId);
            var store = _settingsService.GetStoreInfo();
            var warrantyPolicyText = _settingsService.GetWarrantyPolicyText();
            // This duration is fetched every time but only printed when the warranty policy text
            // is blank, because the builder prefers the configured text.
            var warrantyNew = _warrantySettingsRepository.GetDuration("new");

            // A sale without a seller, or with a seller id that no longer resolves, prints "—".
            var sellerName = sale.SellerId is { } sellerId ? _sellerRepository.GetById(sellerId)?.Name : null;
            // A sale with no customer, or a customer id that no longer resolves, gives null here,
            // and the builder then leaves out the whole customer block.
            var customer = sale.CustomerId is { } customerId ? _customerRepository.GetById(customerId) : null;

            // InvoiceNo pads the id to at least six digits, so id 42 prints as "000042" and longer
            // ids print in full. Each LineTotal is Qty times SalePriceSnapshot, so 2 at 1500000
            // gives 3000000. Subtotal, DiscountAmount and Total are copied from the sale rather
            // than summed from the items.
            var invoice = new InvoiceData
            {
                Store = store,
                InvoiceNo = sale.Id.ToString("D6"),
                SaleCode = sale.SaleCode,
                SoldAt = sale.SoldAt,
                SellerName = sellerName,
                Customer = customer is null
                    ? null
                    : new InvoiceCustomerInfo
                    {
                        Name = customer.Name,
                        Phone = customer.Phone,
                        Code = customer.Code,
                        Address = customer.Address,
                    },
                PaymentMethods = sale.PaymentMethods,
                Items = items.Select(i => new InvoiceItemInfo
                {
                    Name = i.NameSnapshot,
                    Imei = i.ImeiSnapshot,
                    Qty = i.Qty,
                    SalePrice = i.SalePriceSnapshot,
                    LineTotal = i.Qty * i.SalePriceSnapshot,
                }).ToList(),
                Subtotal = sale.Subtotal,
                DiscountAmount = sale.DiscountAmount,
                Total = sale.Total,
                WarrantyPolicyText = warrantyPolicyText,
                WarrantyValueNew = warrantyNew.Value,
                WarrantyUnitNew = warrantyNew.Unit,
            };

            return InvoiceContentBuilder.Build(invoice);
        }
    }
}
