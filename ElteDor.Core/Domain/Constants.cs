namespace ElteDor.Core.Domain;

/// <summary>
/// Domain constants — giá trị chuỗi/enum dùng chung (single source of truth).
/// </summary>
public static class ProductType
{
    /// <summary>
    /// These values are the lowercase strings stored in the database, and code compares against
    /// them exactly.
    /// </summary>
    public const string Phone = "phone";
    public const string Part = "part";
    public const string Service = "service";
}

public static class DiscountType
{
    public const string Amount = "amount";
    public const string Percent = "percent";
}

public static class SaleStatus
{
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
}

public static class UserRole
{
    public const string Manager = "manager";
    public const string Staff = "staff";
}

public static class ActivityAction
{
    public const string Create = "create";
    public const string Update = "update";
    public const string Delete = "delete";
}

public static class PanicRuleMatchField
{
    public const string PanicString = "panic_string";
    public const string Process = "process";
    public const string ExceptionType = "exception_type";
    /// <summary>
    /// Any sits beside the three named match fields, so a rule can carry it instead of naming one
    /// field.
    /// </summary>
    public const string Any = "any";
}

public static class PanicRuleConfidence
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
}

/// <summary>
/// Left is member 0, so an unset InvoiceAlign defaults to Left.
/// </summary>
public enum InvoiceAlign { Left, Center, Right }
/// <summary>
/// Title is member 0, so an unset InvoiceLineStyle defaults to Title.
/// </summary>
public enum InvoiceLineStyle { Title, Header, Normal, Small, Divider }
