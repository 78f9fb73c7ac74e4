/*
 * Provides a paged, filterable product inventory list scoped by role, with update and delete
 * passed to ProductService. The type, stock and period filters and the optional date range go to
 * both page loading and counting, and each filter change resets to page 1 and refreshes. When the
 * base class's Items change, RebuildRows rebuilds the display rows and reloads InventoryStats with
 * the same search and filters. The stock-in command only raises an event and leaves navigation to
 * whoever subscribes.
 */
using System;
using System.Collections.Generic;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Excel;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class InventoryListViewModel : PagedListViewModelBase<Product>
    {
        private readonly ProductService _productService;
        private readonly string _role;
        /// <summary>
        /// Empty strings are the initial filter values sent to the service; the dates start as
        /// null.
        /// </summary>
        private string _typeFilter = "", _stockFilter = "", _periodFilter = "";
        private string _dateFrom, _dateTo;
        private InventoryStats _stats = new InventoryStats();

        public InventoryListViewModel(ProductService productService, ProductExcelService excelService,
            List<Supplier> suppliers, string role)
        {
            _productService = productService;
            ExcelService = excelService;
            Suppliers = suppliers;
            _role = role;
            Rows = new System.Collections.ObjectModel.ObservableCollection<ProductListRowViewModel>();
            // Subscribed before Refresh so that the first load also builds Rows and Stats.
            Items.CollectionChanged += (_, __) => RebuildRows();
            GoToStockInCommand = new RelayCommand(() => NavigateToStockInRequested?.Invoke(this, EventArgs.Empty));
            Refresh();
        }

        public ProductExcelService ExcelService { get; }

        public List<Supplier> Suppliers { get; }

        public string CurrentRole => _role;
        public Product SelectedItem { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<ProductListRowViewModel> Rows { get; }

        public InventoryStats Stats
        {
            get => _stats;
            private set => SetProperty(ref _stats, value);
        }

        public string PageSummaryLabel => $"Hiển thị {Items.Count} / {TotalCount} sản phẩm";

        public string TypeFilter
        {
            get => _typeFilter;
            // Resetting to page 1 keeps a page number from the previous filter from being applied
            // to the new result.
            set { _typeFilter = value; CurrentPage = 1; Refresh(); }
        }

        public string StockFilter
        {
            get => _stockFilter;
            set { _stockFilter = value; CurrentPage = 1; Refresh(); }
        }

        public string PeriodFilter
        {
            get => _periodFilter;
            set
            {
                _periodFilter = value;
                // IsCustomRange is derived from this value, so bindings on it must be told of the
                // change.
                OnPropertyChanged(nameof(IsCustomRange));
                CurrentPage = 1;
                Refresh();
            }
        }

        public bool IsCustomRange => PeriodFilter == "custom";

        public string DateFrom
        {
            get => _dateFrom;
            // Dates trigger a reload only while the period is "custom". Otherwise the value is
            // kept and still passed to the service on the next load.
            set { _dateFrom = value; if (IsCustomRange) { CurrentPage = 1; Refresh(); } }
        }

        public string DateTo
        {
            get => _dateTo;
            set { _dateTo = value; if (IsCustomRange) { CurrentPage = 1; Refresh(); } }
        }

        public RelayCommand GoToStockInCommand { get; }

        public event EventHandler NavigateToStockInRequested;

        protected override List<Product> LoadPage(int page, int pageSize, string search) =>
            _productService.ListPaginated(_role, page, pageSize, search, _typeFilter, _stockFilter, _periodFilter, _dateFrom, _dateTo);

        protected override int LoadCount(string search) => _productService.Count(_role, search, _typeFilter, _stockFilter, _periodFilter, _dateFrom, _dateTo);

        public void UpdateProduct(Product product) => _productService.UpdateFromInventory(_role, product);
        public void Delete(long id) => _productService.Delete(_role, id);

        private void RebuildRows()
        {
            Rows.Clear();
            foreach (var p in Items)
                Rows.Add(new ProductListRowViewModel(p));
            // Stats are requested with the search text and the filters, but with no page
            // arguments.
            Stats = _productService.GetInventoryStats(_role, SearchText, _typeFilter, _stockFilter, _periodFilter, _dateFrom, _dateTo);
            OnPropertyChanged(nameof(PageSummaryLabel));
        }
    }
}
