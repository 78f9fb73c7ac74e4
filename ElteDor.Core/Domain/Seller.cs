/*
 * Holds a seller's name and branch, with BaseSalary defaulting to 6,000,000.
 */
using System;

namespace ElteDor.Core.Domain
{
    public class Seller
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Branch { get; set; }
        public decimal BaseSalary { get; set; } = 6_000_000m;
        public DateTime CreatedAt { get; set; }
    }
}
