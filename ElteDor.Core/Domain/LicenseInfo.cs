/*
 * Holds one license record: the key and its masked form, activation token, device id, status and
 * duration type, with dates and version kept as strings.
 */
namespace ElteDor.Core.Domain
{
    public class LicenseInfo
    {
        public long Id { get; set; }
        public string LicenseKey { get; set; }
        public string KeyMasked { get; set; }
        public string ActivationToken { get; set; }
        public string DeviceId { get; set; }
        public string Status { get; set; }
        public string DurationType { get; set; }
        public string ExpiresAt { get; set; }
        public string LastVerifiedAt { get; set; }
        public string CurrentVersion { get; set; }
    }
}
