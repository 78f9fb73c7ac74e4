/*
 * Validates and stores customer records through the repository, and records each create, update
 * and delete in the activity log. Listing, counting, update and delete first require a manager
 * role via PermissionService; Create takes no role. ListPaginated and Count build their filter
 * with the same BuildSearchFilter, so a given search text gives the same WHERE clause in both and
 * page counts agree with the rows returned. Create and Update run the same name, phone-format and
 * phone-uniqueness checks in that order, and throw before the repository is written.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class CustomerService
    {
        /// <summary>
        /// Matches exactly ten ASCII digits with nothing around them. "0912345678" matches, while
        /// "091 234 5678" and "+84912345678" do not.
        /// </summary>
        private static readonly Regex PhonePattern = new(@"^[0-9]{10}$", RegexOptions.Compiled);

        private readonly CustomerRepository _repository;

        public CustomerService(CustomerRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The filter SQL and its parameters go to the repository as a pair. page and pageSize are
        /// passed through without any check here.
        /// </summary>
        public List<Customer> ListPaginated(string role, int page, int pageSize, string? search = null)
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

        public int CountNewThisMonth(string role)
        {
            PermissionService.RequireManager(role);
            return _repository.CountNewThisMonth();
        }

        public int CountWithDebt(string role)
        {
            PermissionService.RequireManager(role);
            return _repository.CountWithDebt();
        }

        /// <summary>
        /// Returns the same instance that was passed in, with Code and Id filled in. If another
        /// customer already has the phone number, it throws DuplicateCustomerException with that
        /// customer and inserts nothing.
        /// </summary>
        public Customer Create(Customer customer)
        {
            if (string.IsNullOrWhiteSpace(customer.Name))
                throw new ArgumentException("Tên khách hàng không được để trống.", nameof(customer));
            if (string.IsNullOrWhiteSpace(customer.Phone))
                throw new ArgumentException("Số điện thoại không được để trống.", nameof(customer));
            if (!PhonePattern.IsMatch(customer.Phone))
                throw new ArgumentException("Số điện thoại sai.", nameof(customer));

            var existing = _repository.FindByPhone(customer.Phone);
            if (existing is not null)
                throw new DuplicateCustomerException(existing);

            // The code is set before Insert so that the stored row carries it. The repository's
            // CodeExists is passed in as the test for a clash with an existing code.
            customer.Code = CodeGenerator.GenerateUniqueCode("KH", 6, _repository.CodeExists);
            customer.Id = _repository.Insert(customer);
            ActivityLog.Record("create", "customer", $"Thêm khách hàng \"{customer.Name}\" (mã {customer.Code})");
            return customer;
        }

        public void Update(string role, Customer customer)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(customer.Name))
                throw new ArgumentException("Tên khách hàng không được để trống.", nameof(customer));
            if (string.IsNullOrWhiteSpace(customer.Phone))
                throw new ArgumentException("Số điện thoại không được để trống.", nameof(customer));
            if (!PhonePattern.IsMatch(customer.Phone))
                throw new ArgumentException("Số điện thoại sai.", nameof(customer));

            // Unlike Create, this phone lookup also receives the customer's own Id.
            var existing = _repository.FindByPhone(customer.Phone, customer.Id);
            if (existing is not null)
                throw new DuplicateCustomerException(existing);

            _repository.Update(customer);
            ActivityLog.Record("update", "customer", $"Sửa khách hàng \"{customer.Name}\" (mã {customer.Code})");
        }

        public void Delete(string role, long customerId)
        {
            PermissionService.RequireManager(role);
            // Loaded before the delete so the log entry can still name the customer. If no row
            // exists, the null-conditional access leaves the name and code blank in the message
            // instead of throwing.
            var customer = _repository.GetById(customerId);
            _repository.Delete(customerId);
            ActivityLog.Record("delete", "customer", $"Xóa khách hàng \"{customer?.Name}\" (mã {customer?.Code})");
        }

        private static (string? sql, Dictionary<string, object?>? parameters) BuildSearchFilter(string? search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return (null, null);
            var parameters = new Dictionary<string, object?>
            {
                ["@search"] = $"%{search.Trim()}%",
            };
            return ("(name LIKE @search OR phone LIKE @search OR code LIKE @search)", parameters);
        }
    }
}
