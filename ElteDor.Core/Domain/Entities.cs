/*
 * Plain data holders with no behavior: a supplier, an application user, and a display row for
 * warranty listings whose values arrive already formatted as text.
 */
using System;

namespace ElteDor.Core.Domain
{
    public class Supplier
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string RecoveryCodeHash { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// A new user starts active unless this property is set otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Dates and durations appear here only as labels, and no DateTime values are kept.
    /// </summary>
    public class WarrantyRow
    {
        public string Imei { get; set; }
        public string Name { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string ConditionLabel { get; set; }
        public string SoldAtLabel { get; set; }
        public string ExpiryLabel { get; set; }
        public string TimeLeftLabel { get; set; }
        public bool IsActive { get; set; }
        public string Note { get; set; }
    }
}
