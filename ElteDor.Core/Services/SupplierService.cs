using System;
using System.Collections.Generic;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Supplier operations. ListAllForDropdown is open to every role, because the stock-in screen
    /// that staff use picks a supplier from it; every other member requires the manager role.
    /// </summary>
    public class SupplierService
    {
        private readonly SupplierRepository _repository;

        public SupplierService(SupplierRepository repository)
        {
            _repository = repository;
        }

        public List<Supplier> ListAllForDropdown()
        {
            return _repository.ListPaginated(1, int.MaxValue, null, null, "name ASC");
        }

        public List<Supplier> ListPaginated(string role, int page, int pageSize, string? search = null)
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
        public void Create(string role, Supplier supplier)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(supplier.Name))
                throw new ArgumentException("Tên nhà cung cấp không được để trống.", nameof(supplier));

            supplier.Id = _repository.Insert(supplier);
            ActivityLog.Record("create", "supplier", $"Thêm nhà cung cấp \"{supplier.Name}\"");
        }

        public void Update(string role, Supplier supplier)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(supplier.Name))
                throw new ArgumentException("Tên nhà cung cấp không được để trống.", nameof(supplier));

            _repository.Update(supplier);
            ActivityLog.Record("update", "supplier", $"Sửa nhà cung cấp \"{supplier.Name}\"");
        }

        public int CountRelatedProducts(string role, long supplierId)
        {
            PermissionService.RequireManager(role);
            return _repository.CountProductsFromSupplier(supplierId);
        }

        /// <summary>
        /// Linked products stay in stock with no supplier.
        /// </summary>
        public void Delete(string role, long supplierId)
        {
            PermissionService.RequireManager(role);
            // Read before the delete so the log can still name it.
            var supplier = _repository.GetById(supplierId);
            _repository.DeleteKeepingProducts(supplierId);
            ActivityLog.Record("delete", "supplier", $"Xóa nhà cung cấp \"{supplier?.Name}\"");
        }

        /// <summary>
        /// A null or blank search gives no filter; otherwise the trimmed text matches the name,
        /// bound as a parameter.
        /// </summary>
        private static (string? sql, Dictionary<string, object?>? parameters) BuildSearchFilter(string? search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return (null, null);
            var parameters = new Dictionary<string, object?>
            {
                ["@search"] = $"%{search.Trim()}%",
            };
            return ("name LIKE @search", parameters);
        }
    }
}
