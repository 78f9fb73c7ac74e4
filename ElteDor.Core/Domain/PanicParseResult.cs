using System;

namespace ElteDor.Core.Domain
{
    // Kết quả parse nội bộ nguyên văn khi phân tích log panic.
    public class PanicParseResult
    {
        public string DeviceModel { get; set; }
        public string IosVersion { get; set; }
        public string PanicString { get; set; }
        public string ExceptionType { get; set; }
        public string TerminationReason { get; set; }
        public string RelatedProcess { get; set; }
        /// <summary>
        /// Null when no time could be parsed out of the log.
        /// </summary>
        public DateTime? OccurredAt { get; set; }
    }
}
