/*
 * Manages sellers through the paged base class and passes the role to every service call for
 * listing, counting, creating, updating, counting related sales and deleting. Quick add checks the
 * name, creates the seller, clears the inputs and reloads.
 */
using System.Collections.Generic;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// ViewModel for the sellers management CRUD surface — reuses
    /// PagedListViewModelBase&lt;Seller&gt; for search/pagination, with quick-add,
    /// edit, related-sales count and delete.
    /// </summary>
    public class SellerListViewModel : PagedListViewModelBase<Seller>
    {
        private readonly SellerService _service;
        private readonly string _role;
        private string _newName;
        private string _newBranch;

        public SellerListViewModel(SellerService service, string role)
        {
            _service = service;
            _role = role;
            QuickAddCommand = new RelayCommand(QuickAdd);
            Refresh();
        }

        public Seller SelectedItem { get; set; }

        public string NewName
        {
            get => _newName;
            set => SetProperty(ref _newName, value);
        }

        public string NewBranch
        {
            get => _newBranch;
            set => SetProperty(ref _newBranch, value);
        }

        public RelayCommand QuickAddCommand { get; }

        private void QuickAdd()
        {
            // ErrorMessage belongs to the base class. It is cleared so an earlier validation
            // message disappears.
            ErrorMessage = null;
            if (string.IsNullOrWhiteSpace(NewName))
            {
                ErrorMessage = "Vui lòng nhập tên người bán.";
                return;
            }

            // Name is trimmed. A null branch stays null, and a whitespace branch becomes an empty
            // string.
            Create(new Seller { Name = NewName.Trim(), Branch = NewBranch?.Trim() });
            NewName = null;
            NewBranch = null;
            // Reloads so the new seller appears. Create, Update and Delete do not reload on their
            // own.
            Refresh();
        }

        protected override List<Seller> LoadPage(int page, int pageSize, string search)
        {
            return _service.ListPaginated(_role, page, pageSize, search);
        }

        protected override int LoadCount(string search)
        {
            return _service.Count(_role, search);
        }

        /// <summary>Creates a seller.</summary>
        public void Create(Seller seller)
        {
            _service.Create(_role, seller);
        }

        /// <summary>Updates an existing seller.</summary>
        public void Update(Seller seller)
        {
            _service.Update(_role, seller);
        }

        /// <summary>How many sales reference this seller.</summary>
        public int CountRelatedSales(long id)
        {
            return _service.CountRelatedSales(_role, id);
        }

        /// <summary>Deletes a seller.</summary>
        public void Delete(long id)
        {
            _service.Delete(_role, id);
        }
    }
}
