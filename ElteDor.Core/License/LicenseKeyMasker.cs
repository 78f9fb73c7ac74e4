namespace ElteDor.Core.License
{
    /// <summary>
    /// Mask mã kích hoạt để hiển thị mà không lộ nguyên mã.
    /// "QLKD-PQX7-4M2K-9WBH-RTNF"
    /// -> "QLKD-PQX7-••••-••••-RTNF"
    /// </summary>
    public static class LicenseKeyMasker
    {
        public static string Mask(string licenseKey)
        {
            // Null and "" are returned unchanged, so the result can be null.
            if (string.IsNullOrEmpty(licenseKey))
            {
                return licenseKey;
            }

            // Only the number of segments is checked, not their content: "a-b-c-d-e" becomes
            // "a-b-••••-••••-e".
            string[] parts = licenseKey.Split('-');
            if (parts.Length != 5)
            {
                // Không ở định dạng QLKD-XXXX-XXXX-XXXX-XXXX thì trả y nguyên
                // để tránh che sai dữ liệu nhập dở/sai.
                return licenseKey;
            }

            // The first, second and last segments stay visible, so 8 of the 16 key characters
            // after the prefix are hidden.
            return parts[0] + "-" + parts[1] + "-••••-••••-" + parts[4];
        }
    }
}
