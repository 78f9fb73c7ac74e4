/*
 * Turns an API error_code into a Vietnamese message for the user by looking it up in a fixed
 * table, and falls back to one generic message.
 */
using System.Collections.Generic;

namespace ElteDor.Core.License
{
    /// <summary>
    /// Map error_code từ API QLKD sang thông báo tiếng Việt.
    /// </summary>
    public static class LicenseErrorMessages
    {
        private const string DefaultMessage = "Có lỗi xảy ra, thử lại sau.";

        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "invalid_key", "Mã kích hoạt không tồn tại." },
            { "already_activated_other_domain", "Mã này đã được kích hoạt cho một thiết bị khác." },
            { "blocked", "Mã kích hoạt đã bị khoá, liên hệ hỗ trợ." },
            { "revoked", "Mã kích hoạt đã bị thu hồi." },
            { "expired", "Mã kích hoạt đã hết hạn." },
            { "rate_limited", "Thử lại quá nhiều lần, vui lòng chờ vài phút." },
            { "trial_already_used", "Thiết bị này đã dùng thử rồi, không dùng thử lại được." },
            { "invalid_request", "Yêu cầu không hợp lệ." },
        };

        public static string GetMessage(string errorCode)
        {
            if (string.IsNullOrEmpty(errorCode))
            {
                return DefaultMessage;
            }

            // The lookup is case-sensitive, because the dictionary uses the default string
            // comparer. So "Invalid_Key" gets the default message, just as a null, empty or
            // unknown code does. GetMessage therefore never returns null.
            if (Messages.TryGetValue(errorCode, out string message))
            {
                return message;
            }

            return DefaultMessage;
        }
    }
}
