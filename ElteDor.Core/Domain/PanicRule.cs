/*
 * Describes a keyword-based panic diagnosis rule: the keyword, the field it is matched against,
 * hardware cause, confidence, suggested action and an optional device model pattern.
 */
using System;

namespace ElteDor.Core.Domain
{
    // Một quy tắc chẩn đoán lỗi panic theo từ khóa.
    public class PanicRule
    {
        public long Id { get; set; }
        public string Keyword { get; set; }
        public string MatchField { get; set; }
        public string HardwareCause { get; set; }
        public string Confidence { get; set; }
        public string SuggestedAction { get; set; }
        public string DeviceModelPattern { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
