using System.Collections.Generic;

namespace ElteDor.Core.Domain
{
    // Một quy tắc chẩn đoán đã khớp, kèm đoạn text khớp.
    public class PanicMatchResult
    {
        public PanicRule Rule { get; set; }
        public string MatchedText { get; set; }
    }

    // Kết quả phân tích một log panic.
    public class PanicAnalysisResult
    {
        public string DeviceLabel { get; set; }
        public PanicParseResult Parsed { get; set; }
        /// <summary>
        /// Can be null if nothing has been assigned.
        /// </summary>
        public List<PanicMatchResult> Matches { get; set; }
    }
}
