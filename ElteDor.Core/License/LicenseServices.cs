/*
 * Holds the result types for license actions. Their setters are private, so each object can be
 * built only through its static factory methods and cannot be changed afterwards. A Fail result
 * carries a message, while an Ok result leaves ErrorMessage null.
 */
using Newtonsoft.Json.Linq;

namespace ElteDor.Core.License
{
    public class LicenseActionResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }

        public static LicenseActionResult Ok()
        {
            return new LicenseActionResult { Success = true };
        }

        public static LicenseActionResult Fail(string message)
        {
            return new LicenseActionResult { Success = false, ErrorMessage = message };
        }
    }

    public class LicenseOrderResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
        public string OrderToken { get; private set; }
        public JObject Raw { get; private set; }

        /// <summary>
        /// Keeps the server's full JObject along with the order token, so callers can read response
        /// fields beyond the token.
        /// </summary>
        public static LicenseOrderResult Ok(string orderToken, JObject raw)
        {
            return new LicenseOrderResult { Success = true, OrderToken = orderToken, Raw = raw };
        }

        public static LicenseOrderResult Fail(string message)
        {
            return new LicenseOrderResult { Success = false, ErrorMessage = message };
        }
    }

    public class LicenseOrderStatusResult
    {
        public LicenseOrderStatusKind Kind { get; private set; }
        public string RawStatus { get; private set; }

        /// <summary>
        /// Only Pending records the server's raw status string. Paid and NotYetAvailable leave
        /// RawStatus null, so callers should branch on Kind.
        /// </summary>
        public static LicenseOrderStatusResult Pending(string rawStatus)
        {
            return new LicenseOrderStatusResult { Kind = LicenseOrderStatusKind.Pending, RawStatus = rawStatus };
        }

        public static LicenseOrderStatusResult Paid()
        {
            return new LicenseOrderStatusResult { Kind = LicenseOrderStatusKind.Paid };
        }

        public static LicenseOrderStatusResult NotYetAvailable()
        {
            return new LicenseOrderStatusResult { Kind = LicenseOrderStatusKind.NotYetAvailable };
        }
    }
}
