/*
 * Picks the rules that apply to a parsed panic and records where each one matched. A rule is
 * skipped if its keyword is blank, if it fails the device model check, or if no field contains the
 * keyword. For each remaining rule, the first case-insensitive keyword hit is found in the field
 * chosen by MatchField, and a trimmed snippet plus the hit's index are kept. Results are then
 * sorted by confidence rank, with ties broken by that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Đối chiếu panic field đã parse với từng rule chẩn đoán, trả về mọi rule khớp cùng lúc (một
    /// panic có thể có nhiều nguyên nhân). Sắp xếp: Confidence trước (high→medium→low), rồi theo vị
    /// trí xuất hiện của keyword trong trường khớp.
    /// </summary>
    public static class PanicRuleMatcher
    {
        /// <summary>
        /// Number of characters kept on each side of the keyword in a snippet.
        /// </summary>
        private const int ContextChars = 40;

        public static List<PanicMatchResult> Match(PanicParseResult parsed, IEnumerable<PanicRule> rules)
        {
            var matches = new List<PanicMatchResult>();
            // Holds each result's keyword index so the sort can break confidence ties. LINQ
            // ordering is stable, so results that tie on both keys keep the input order of the
            // rules.
            var positions = new Dictionary<PanicMatchResult, int>();

            foreach (var rule in rules)
            {
                if (string.IsNullOrWhiteSpace(rule.Keyword))
                {
                    continue;
                }

                if (!MatchesDeviceModel(parsed, rule))
                {
                    continue;
                }

                var (matchedText, index) = FindMatch(parsed, rule);
                if (matchedText == null)
                {
                    continue;
                }

                var match = new PanicMatchResult { Rule = rule, MatchedText = matchedText };
                matches.Add(match);
                positions[match] = index;
            }

            return matches
                .OrderByDescending(m => ConfidenceRank(m.Rule.Confidence))
                .ThenBy(m => positions[m])
                .ToList();
        }

        private static bool MatchesDeviceModel(PanicParseResult parsed, PanicRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.DeviceModelPattern))
            {
                return true;
            }

            // A rule that names a device pattern never matches a panic with no parsed device
            // model.
            if (string.IsNullOrEmpty(parsed.DeviceModel))
            {
                return false;
            }

            // Hỗ trợ pattern nhiều giá trị "A|B": mỗi nhánh được so khớp chuỗi con trên DeviceModel,
            // không phân biệt hoa thường.
            return rule.DeviceModelPattern.Split('|')
                .Select(segment => segment.Trim())
                .Where(segment => segment.Length > 0)
                .Any(segment => parsed.DeviceModel.IndexOf(segment, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the snippet and the keyword's index within the field where it was found. Returns
        /// (null, int.MaxValue) when no checked field contains the keyword.
        /// </summary>
        private static (string matchedText, int index) FindMatch(PanicParseResult parsed, PanicRule rule)
        {
            string keyword = rule.Keyword.Trim();

            (string text, int index)? CheckField(string fieldValue)
            {
                if (string.IsNullOrEmpty(fieldValue))
                {
                    return null;
                }

                int pos = fieldValue.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
                if (pos < 0)
                {
                    return null;
                }

                return (ExtractContext(fieldValue, pos, keyword.Length), pos);
            }

            // Any MatchField value not listed here, including null, uses the four-field order
            // below, and the first field that contains the keyword wins. The returned index is a
            // position inside that winning field, so indexes from different fields are compared as
            // plain numbers.
            return rule.MatchField switch
            {
                "process" => CheckField(parsed.RelatedProcess),
                "exception_type" => CheckField(parsed.ExceptionType),
                "panic_string" => CheckField(parsed.PanicString),
                _ => // "any" — ưu tiên string panic/process/exception trước termination vốn dễ nhiễu
                    CheckField(parsed.PanicString) ?? CheckField(parsed.RelatedProcess) ?? CheckField(parsed.ExceptionType) ?? CheckField(parsed.TerminationReason),
            } ?? (null, int.MaxValue);
        }

        /// <summary>
        /// Example: keyword at index 50 with length 5 in a 200-character field gives start 10 and
        /// end 95, so the snippet gets an ellipsis on both sides.
        /// </summary>
        private static string ExtractContext(string text, int matchIndex, int matchLength)
        {
            int start = Math.Max(0, matchIndex - ContextChars);
            int end = Math.Min(text.Length, matchIndex + matchLength + ContextChars);
            string snippet = text.Substring(start, end - start).Replace('\n', ' ').Replace('\r', ' ').Trim();
            string prefix = start > 0 ? "…" : "";
            string suffix = end < text.Length ? "…" : "";
            return prefix + snippet + suffix;
        }

        /// <summary>
        /// Comparison is case-sensitive, and any unlisted or null value ranks 0, which sorts after
        /// "low".
        /// </summary>
        private static int ConfidenceRank(string confidence) => confidence switch
        {
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0,
        };
    }
}
