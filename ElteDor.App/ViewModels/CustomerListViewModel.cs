/*
 * Provides a paged, searchable customer list scoped by role, with create, update and delete passed
 * straight to CustomerService. Paging and counting go through the base class via LoadPage and
 * LoadCount. Whenever the base class's Items collection changes, RebuildRows wraps each customer
 * with its order count from SalesService for display.
 */
using System.Collections.Generic;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Excel;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class CustomerListRowViewModel
    {
        public CustomerListRowViewModel(Customer customer, int orderCount)
        {
            Customer = customer;
            OrderCount = orderCount;
        }

        public Customer Customer { get; }
        public int OrderCount { get; }
    }

    public class CustomerListViewModel : PagedListViewModelBase<Customer>
    {
        private readonly CustomerService _service;
        private readonly SalesService _salesService;
        private readonly string _role;

        public CustomerListViewModel(CustomerService service, CustomerExcelService excelService, SalesService salesService, string role)
        {
            _service = service;
            _salesService = salesService;
            ExcelService = excelService;
            _role = role;
            Rows = new System.Collections.ObjectModel.ObservableCollection<CustomerListRowViewModel>();
            // Subscribed before Refresh so that the first page load also fills Rows.
            Items.CollectionChanged += (_, __) => RebuildRows();
            // These header counts are read once here and, being get-only, stay fixed for the life
            // of this view model.
            NewThisMonthCount = _service.CountNewThisMonth(_role);
            WithDebtCount = _service.CountWithDebt(_role);
            Refresh();
        }

        public CustomerExcelService ExcelService { get; }
        public string CurrentRole => _role;
        public bool IsManager => _role == "manager";
        public Customer SelectedItem { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<CustomerListRowViewModel> Rows { get; }
        public int NewThisMonthCount { get; }
        public int WithDebtCount { get; }
        public string PageSummaryLabel => $"Hiển thị {Items.Count} / {TotalCount} khách hàng";

        protected override List<Customer> LoadPage(int page, int pageSize, string search) =>
            _service.ListPaginated(_role, page, pageSize, search);

        protected override int LoadCount(string search) => _service.Count(_role, search);

        public Customer Create(Customer customer) => _service.Create(customer);
        public void Update(Customer customer) => _service.Update(_role, customer);
        public void Delete(long id) => _service.Delete(_role, id);

        private void RebuildRows()
        {
            Rows.Clear();
            // Rebuilds the whole list on each change notification from Items, calling
            // CountByCustomer once for every customer shown.
            foreach (var c in Items)
                Rows.Add(new CustomerListRowViewModel(c, _salesService.CountByCustomer(c.Id)));
            // The label reads Items.Count and TotalCount, so it is re-announced after each
            // rebuild.
            OnPropertyChanged(nameof(PageSummaryLabel));
        }
    }
}
