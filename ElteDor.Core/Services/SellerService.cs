using System;
using System.Collections.Generic;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Seller operations. ListAllForDropdown is open to every role, because the POS and order
    /// screens that staff use pick a seller from it; every other member requires the manager role.
    /// </summary>
    public class SellerService
    {
        private readonly SellerRepository _repository;

        public SellerService(SellerRepository repository)
        {
            _repository = repository;
        }

        public List<Seller> ListAllForDropdown()
        {
            return _repository.ListPaginated(1, int.MaxValue, null, null, "name ASC");
        }

        public List<Seller> ListPaginated(string role, int page, int pageSize, string? search = null)
        {
            PermissionService.RequireManager(role);
            var (whereSql, parameters) = BuildSearchFilter(search);
            return _repository.ListPaginated(page, pageSize, whereSql, parameters);
        }

        public int Count(string role, string? search = null)
        {
            PermissionService.RequireManager(role);
            var (whereSql, parameters) = BuildSearchFilter(search);
            return _repository.Count(whereSql, parameters);
        }

        /// <summary>
        /// The new id is written back to the passed instance.
        /// </summary>
        public void Create(string role, Seller seller)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(seller.Name))
                throw new ArgumentException("Tên người bán không được để trống.", nameof(seller));

            seller.Id = _repository.Insert(seller);
            ActivityLog.Record("create", "seller", $"Thêm người bán \"{seller.Name}\"");
        }

        public void Update(string role, Seller seller)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(seller.Name))
                throw new ArgumentException("Tên người bán không được để trống.", nameof(seller));

            _repository.Update(seller);
            ActivityLog.Record("update", "seller", $"Sửa người bán \"{seller.Name}\"");
        }

        public int CountRelatedSales(string role, long sellerId)
        {
            PermissionService.RequireManager(role);
            return _repository.CountSalesFromSeller(sellerId);
        }

        /// <summary>
        /// The seller's old orders are kept, with no seller, as the delete confirmation promises.
        /// </summary>
        public void Delete(string role, long sellerId)
        {
            PermissionService.RequireManager(role);
            // Read before the delete so the log can still name it.
            var seller = _repository.GetById(sellerId);
            _repository.DeleteKeepingSales(sellerId);
            ActivityLog.Record("delete", "seller", $"Xóa người bán \"{seller?.Name}\"");
        }

        /// <summary>
        /// A null or blank search gives no filter; otherwise the trimmed text matches name or
        /// branch, bound as a parameter.
        /// </summary>
        private static (string? sql, Dictionary<string, object?>? parameters) BuildSearchFilter(string? search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return (null, null);
            var parameters = new Dictionary<string, object?>
            {
                ["@search"] = $"%{search.Trim()}%",
            };
            return ("(name LIKE @search OR branch LIKE @search)", parameters);
        }
    }
}
