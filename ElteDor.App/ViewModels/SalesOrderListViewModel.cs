/*
 * Lists sales page by page through the paged base class, with period, custom date range, payment,
 * type and seller filters. Changing a filter resets to page 1 and reloads. Every change to Items
 * triggers RebuildRows, which wraps each loaded sale in a SaleListRowViewModel. Each row gets a
 * seller name from the list given at construction, a customer name from a per-id cache backed by
 * the repository, and an item count from the sales service. The row class then formats one sale
 * for display: the note and cancelled flags, the first payment code and its label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// A pre-formatted row for the sales list view — seller/customer names, item count
    /// and note presence.
    /// </summary>
    public class SaleListRowViewModel
    {
        /// <summary>
        /// Names and item count are resolved by the list view model, so the row holds only display
        /// state.
        /// </summary>
        public SaleListRowViewModel(Sale sale, string sellerName, string customerName, int itemCount)
        {
            Sale = sale;
            SellerName = sellerName;
            CustomerName = customerName;
            ItemCount = itemCount;
        }

        public Sale Sale { get; }

        public string SellerName { get; }

        public string CustomerName { get; }

        public int ItemCount { get; }

        public bool HasNote => !string.IsNullOrWhiteSpace(Sale.Note);

        /// <summary>
        /// Compares against the literal status "cancelled"; any other status counts as not
        /// cancelled.
        /// </summary>
        public bool IsCancelled => Sale.Status == "cancelled";

        /// <summary>
        /// First payment-method code ('cash' | 'transfer' | 'card' | 'wallet' | 'debt'), or
        /// 'cash' when none is recorded.
        /// </summary>
        public string PrimaryPaymentMethod =>
            Sale.PaymentMethods != null && Sale.PaymentMethods.Count > 0
            ? Sale.PaymentMethods[0]
            : "cash";

        /// <summary>Vietnamese display label for <see cref="PrimaryPaymentMethod"/>.</summary>
        public string PaymentLabel => PrimaryPaymentMethod switch
        {
            "transfer" => "Chuyển khoản",
            "card" => "Thẻ",
            "wallet" => "Ví",
            "debt" => "Công nợ",
            _ => "Tiền mặt"
        };
    }

    /// <summary>
    /// ViewModel for the "Danh sách đơn" (sales order list) surface. Reuses
    /// PagedListViewModelBase&lt;Sale&gt; for search/pagination, with period, payment,
    /// type and seller filters.
    /// </summary>
    public class SalesOrderListViewModel : PagedListViewModelBase<Sale>
    {
        private readonly SalesService _salesService;
        private readonly CustomerRepository _customerRepository;
        /// <summary>
        /// Built once from the constructor's sellers. A sale whose seller is not in that list shows
        /// "—".
        /// </summary>
        private readonly Dictionary<long, string> _sellerNames;
        /// <summary>
        /// Caches names by customer id, including "—" for ids the repository does not find, so each
        /// id is looked up once per view model.
        /// </summary>
        private readonly Dictionary<long, string> _customerNames = new Dictionary<long, string>();
        private string _dateFrom;
        private string _dateTo;
        private Seller _selectedSeller;
        private string _periodFilter = "";
        private string _paymentFilter = "";
        private string _typeFilter = "";

        public SalesOrderListViewModel(
            SalesService salesService,
            CustomerRepository customerRepository,
            List<Seller> sellers,
            string role,
            bool printingEnabled = true)
        {
            _salesService = salesService;
            _customerRepository = customerRepository;
            // Seller ids must be unique, because ToDictionary throws on a duplicate key.
            _sellerNames = sellers.ToDictionary(s => s.Id, s => s.Name);
            Role = role;
            IsPrintingEnabled = printingEnabled;

            // The Id 0 entry stands for all sellers, and SellerIdFilter turns it into no filter.
            // It is selected through the backing field, so no reload runs before the Refresh at
            // the end.
            Sellers = new List<Seller> { new Seller { Id = 0, Name = "Tất cả người bán" } };
            Sellers.AddRange(sellers);
            _selectedSeller = Sellers[0];

            Rows = new ObservableCollection<SaleListRowViewModel>();
            // Any change to Items rebuilds every row, so Rows follows the loaded page.
            Items.CollectionChanged += (_, __) => RebuildRows();

            // Loads the first page with the initial empty filters.
            Refresh();
        }

        public string Role { get; }

        public bool IsManager => Role == "manager";

        public bool IsPrintingEnabled { get; }

        public Sale SelectedItem { get; set; }

        public ObservableCollection<SaleListRowViewModel> Rows { get; }

        public string PageSummaryLabel => $"Hiển thị {Items.Count} / {TotalCount} đơn";

        public string PeriodFilter
        {
            get => _periodFilter;
            set
            {
                if (SetProperty(ref _periodFilter, value))
                {
                    OnPropertyChanged(nameof(IsCustomRange));
                    // The page is reset before reloading, so a narrower filter does not ask for a
                    // page past its new total.
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public bool IsCustomRange => PeriodFilter == "custom";

        public string DateFrom
        {
            get => _dateFrom;
            set
            {
                // Dates reload the list only when the custom range is selected. Otherwise they are
                // stored and still passed to the service on the next load.
                if (SetProperty(ref _dateFrom, value) && IsCustomRange)
                {
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public string DateTo
        {
            get => _dateTo;
            set
            {
                if (SetProperty(ref _dateTo, value) && IsCustomRange)
                {
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public string PaymentFilter
        {
            get => _paymentFilter;
            set
            {
                if (SetProperty(ref _paymentFilter, value))
                {
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public string TypeFilter
        {
            get => _typeFilter;
            set
            {
                if (SetProperty(ref _typeFilter, value))
                {
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public List<Seller> Sellers { get; }

        public Seller SelectedSeller
        {
            get => _selectedSeller;
            set
            {
                if (SetProperty(ref _selectedSeller, value))
                {
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Example: no selection or the Id 0 entry gives null, while seller 7 gives 7.
        /// </summary>
        private long? SellerIdFilter =>
            SelectedSeller == null || SelectedSeller.Id <= 0
                ? (long?)null
                : SelectedSeller.Id;

        protected override List<Sale> LoadPage(int page, int pageSize, string search)
        {
            // LoadCount passes the same filters, so the total and the page describe the same set.
            return _salesService.ListPaginated(page, pageSize, search, PeriodFilter, PaymentFilter, DateFrom, DateTo, SellerIdFilter, TypeFilter);
        }

        protected override int LoadCount(string search)
        {
            return _salesService.Count(search, PeriodFilter, PaymentFilter, DateFrom, DateTo, SellerIdFilter, TypeFilter);
        }

        /// <summary>Cancels a sale by id as the current role.</summary>
        public void Cancel(long saleId)
        {
            // Does not reload the list; the status change appears after the next Refresh.
            _salesService.CancelSale(Role, saleId);
        }

        private void RebuildRows()
        {
            Rows.Clear();
            foreach (var sale in Items)
            {
                var sellerName = sale.SellerId.HasValue && _sellerNames.TryGetValue(sale.SellerId.Value, out var name)
                    ? name
                    : "—";
                var customerName = ResolveCustomerName(sale.CustomerId);
                // One GetItems call per sale on every rebuild, and only its Count is used.
                var itemCount = _salesService.GetItems(sale.Id).Count;
                Rows.Add(new SaleListRowViewModel(sale, sellerName, customerName, itemCount));
            }

            // Raised here because the count of loaded sales changes with each rebuild.
            OnPropertyChanged(nameof(PageSummaryLabel));
        }

        private string ResolveCustomerName(long? customerId)
        {
            if (customerId == null)
            {
                return "Khách lẻ";
            }

            if (_customerNames.TryGetValue(customerId.Value, out var cached))
            {
                return cached;
            }

            // A missing customer gives "—", which is cached like a real name.
            var name = _customerRepository.GetById(customerId.Value)?.Name ?? "—";
            _customerNames[customerId.Value] = name;
            return name;
        }
    }
}
