/*
 * Shows a paged, searchable supplier list backed by SupplierService, passing the stored role to
 * every service call. Paging and search go through the base class via the LoadPage and LoadCount
 * overrides. Quick add checks the typed name, creates a supplier with it trimmed, clears the input
 * and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class SupplierListViewModel : PagedListViewModelBase<Supplier>
    {
        private readonly SupplierService _service;
        private readonly string _role;

        public SupplierListViewModel(SupplierService service, string role)
        {
            _service = service;
            _role = role;
            QuickAddCommand = new RelayCommand(QuickAdd);
            // Runs after both fields are assigned, since the load overrides read _service and
            // _role.
            Refresh();
        }

        public Supplier? SelectedItem { get; set; }

        private string? _newName;
        public string? NewName
        {
            get => _newName;
            set => SetProperty(ref _newName, value);
        }

        public RelayCommand QuickAddCommand { get; }

        private void QuickAdd()
        {
            // Clears any earlier error first, so a successful add leaves no stale message.
            ErrorMessage = null;
            if (string.IsNullOrWhiteSpace(NewName))
            {
                ErrorMessage = "Vui lòng nhập tên nhà cung cấp.";
                return;
            }
            // Trimming turns "  Acme " into "Acme"; names that are only whitespace were rejected
            // above.
            Create(new Supplier { Name = NewName.Trim() });
            NewName = null;
            Refresh();
        }

        protected override List<Supplier> LoadPage(int page, int pageSize, string? search) =>
            _service.ListPaginated(_role, page, pageSize, search);

        protected override int LoadCount(string? search) => _service.Count(_role, search);

        public void Create(Supplier supplier) => _service.Create(_role, supplier);
        public void Update(Supplier supplier) => _service.Update(_role, supplier);
        public int CountRelatedProducts(long id) => _service.CountRelatedProducts(_role, id);
        public void Delete(long id) => _service.Delete(_role, id);
    }
}
