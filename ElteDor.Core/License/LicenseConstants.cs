namespace ElteDor.Core.License;

/// <summary>
/// Hằng số license.
/// </summary>
public static class LicenseConstants
{
    /// <summary>Server base URL.</summary>
    public const string BaseUrl = "https://licensing.example/license/";

    /// <summary>HTTP timeout for mọi request (giây).</summary>
    public const int RequestTimeoutSeconds = 15;

    /// <summary>Grace period (giây) = 7 ngày.</summary>
    public const int GracePeriodSeconds = 7 * 24 * 3600;

    /// <summary>Replay window (giây) = 25h.</summary>
    public const int ReplayWindowSeconds = 25 * 3600;

    /// <summary>User-agent của client.</summary>
    public const string UserAgent = "ELTEDOR/1.0";

    /// <summary>App version (semantic).</summary>
    public const string AppVersion = "0.3.1";

    /// <summary>
    /// Public key RSA-2048 (PEM).
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAz8aHEHsdO+sycEf8ONY1\n" +
"y8cBwEBjVVs7CyP/yyu5cwmNumlTARaaJcJp69zn5wJE9bQjOQk/dRtr4cRNz8rW\n" +
"frY3g3/C7ApZ1hJFrUzhDZVtRCrk7/hbXByqB+0LRTA2ERxP6YMA7rbORuF+Ypax\n" +
"uTRpw+01zJTOes3hw2lzulGETjydTeL6SlO3Oy0VzvVt8nl0HQXo/ZoMz7LSBher\n" +
"q9FQAm5lJoQPatG+Of4WzC93KCC5EUoinDpp+JpPxuKbtLM2MgKD60NTFJ5w4FbK\n" +
"Tek9RXzogAuEKrCufYd+mJLPDpmiJ6vvKgblsB2Sq3CEyknOvjj/QPoe4VfIYlsr\n" +
"ZQIDAQAB\n" +
"-----END PUBLIC KEY-----";
}

/// <summary>
/// Trạng thái đơn hàng license.
/// </summary>
public enum LicenseOrderStatusKind
{
    /// <summary>
    /// Pending is member 0, so a LicenseOrderStatusKind field that is never assigned reads as
    /// Pending rather than Paid.
    /// </summary>
    Pending,
    Paid,
    /// <summary>
    /// The members take the numbers 0, 1 and 2 in order. Inserting or reordering members shifts
    /// these numbers for any value kept as an integer.
    /// </summary>
    NotYetAvailable,
}
