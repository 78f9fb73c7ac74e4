/*
 * Supplies the warranty list's pages and total by passing the page, page size and search text
 * through to WarrantyService. The role given at construction goes with every call, so the
 * service's manager check applies to each load.
 */
using System.Collections.Generic;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Paginated "Danh sách bảo hành" — search by IMEI, product, customer name or phone.
    /// </summary>
    public class WarrantyListViewModel : PagedListViewModelBase<WarrantyRow>
    {
        private readonly WarrantyService _warrantyService;
        private readonly string _role;

        public WarrantyListViewModel(WarrantyService warrantyService, string role)
        {
            _warrantyService = warrantyService;
            _role = role;
            // Both fields are assigned before Refresh, because LoadPage and LoadCount read them.
            Refresh();
        }

        protected override List<WarrantyRow> LoadPage(int page, int pageSize, string search) =>
            _warrantyService.ListPaginated(_role, page, pageSize, search);

        protected override int LoadCount(string search) => _warrantyService.Count(_role, search);
    }
}
