/*
 * Exception naming an existing customer, by name and code, that an attempted entry duplicates;
 * ExistingCustomer gives callers the full record.
 */
using System;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

public class DuplicateCustomerException : Exception
{
    public Customer ExistingCustomer { get; }

    public DuplicateCustomerException(Customer existingCustomer)
        : base($"Số điện thoại này đã thuộc về khách hàng \"{existingCustomer.Name}\" (mã {existingCustomer.Code}).")
    {
        ExistingCustomer = existingCustomer;
    }
}
