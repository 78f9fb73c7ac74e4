using System.Text.RegularExpressions;

namespace ElteDor.Core.License
{
    /// <summary>
    /// Chuẩn hoá và kiểm tra định dạng mã kích hoạt QLKD.
    /// </summary>
    public static class LicenseKeyValidator
    {
        private static readonly Regex Pattern = new Regex(
            "^QLKD-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");

        /// <summary>
        /// A null input gives null, which IsValidFormat treats as invalid.
        /// </summary>
        public static string Normalize(string rawKey)
        {
            // Upper-casing runs before matching, so a typed "qlkd-pqx7-..." passes;
            // ToUpperInvariant keeps the result independent of the machine's culture.
            return rawKey?.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Expects output from Normalize: surrounding spaces or lower-case letters make the pattern
        /// fail.
        /// </summary>
        public static bool IsValidFormat(string normalizedKey)
        {
            return !string.IsNullOrEmpty(normalizedKey) && Pattern.IsMatch(normalizedKey);
        }
    }
}
