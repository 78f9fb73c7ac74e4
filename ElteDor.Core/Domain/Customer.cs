/*
 * Holds a customer's code, contact fields and timestamps. The Excel import rewrites Name, Phone,
 * Address, Email and Note, but not Code.
 */
using System;

namespace ElteDor.Core.Domain
{
    public class Customer
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
        public string Note { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
