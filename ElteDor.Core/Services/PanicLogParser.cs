using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class PanicLogParseException : Exception
    {
        public PanicLogParseException(string message) : base(message) { }
    }

    /// <summary>
    /// Trích xuất thông tin panic log iOS từ 2 dạng:
    /// (1) Apple Crash Report JSON — có thể gồm nhiều object nối tiếp, trường thông tin có thể nằm
    ///     lồng sâu; (2) text thuần dạng "Key: Value" mỗi dòng.
    /// </summary>
    public static class PanicLogParser
    {
        private static readonly string[] DeviceModelKeys = { "product", "modelcode", "hardwaremodel", "devicemodel", "model" };
        private static readonly string[] IosVersionKeys = { "osversion", "ios_version", "iosversion", "build" };
        private static readonly string[] PanicStringKeys = { "panicstring", "panic_string" };
        private static readonly string[] ExceptionTypeKeys = { "exceptiontype", "exception_type" };
        private static readonly string[] TerminationReasonKeys = { "terminationreason", "termination_reason" };
        private static readonly string[] RelatedProcessKeys = { "procname", "processname", "process", "triggeredbythread" };
        private static readonly string[] DateKeys = { "date", "timestamp", "capturetime", "datetime" };
        /// <summary>
        /// Date-like strings stay strings, so FindDate parses their own text and not a date token
        /// re-rendered in the current culture.
        /// </summary>
        private static readonly JsonSerializerSettings KeepDatesAsText = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private static readonly Dictionary<string, string[]> TextLabelMap = new Dictionary<string, string[]>
        {
            { "devicemodel", new[] { "hardwaremodel", "product", "model" } },
            { "iosversion", new[] { "osversion", "iosversion", "version" } },
            { "panicstring", new[] { "panicstring" } },
            { "exceptiontype", new[] { "exceptiontype" } },
            { "terminationreason", new[] { "terminationreason" } },
            { "relatedprocess", new[] { "triggeredbythread", "process", "processname" } },
            { "occurredat", new[] { "datetime", "date" } },
        };

        public static PanicParseResult Parse(string rawContent)
        {
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                // Empty or whitespace input throws rather than returning an empty result.
                throw new PanicLogParseException("Nội dung trống — vui lòng dán nội dung panic log hoặc chọn file.");
            }

            var content = rawContent.Trim();
            // Thứ tự thử: (1) tách và parse các object JSON top-level, (2) regex thô từng trường JSON,
            // (3) text thuần "Key: Value".
            var parsed = TryParseJsonRobust(content)
                         ?? TryExtractJsonFieldsViaRegex(content)
                         ?? ParseAsPlainText(content);

            if (IsEmpty(parsed))
            {
                throw new PanicLogParseException("Không đọc được nội dung — định dạng không đúng .ips/.txt panic log, hoặc file không chứa thông tin panic nào nhận diện được.");
            }

            return parsed;
        }

        /// <summary>
        /// IosVersion and OccurredAt are left out, so a result with only a version or a date still
        /// counts as empty.
        /// </summary>
        private static bool IsEmpty(PanicParseResult r) =>
            string.IsNullOrEmpty(r.DeviceModel) && string.IsNullOrEmpty(r.PanicString)
            && string.IsNullOrEmpty(r.ExceptionType) && string.IsNullOrEmpty(r.TerminationReason)
            && string.IsNullOrEmpty(r.RelatedProcess);

        private static PanicParseResult ExtractFromJson(JObject root)
        {
            return new PanicParseResult
            {
                DeviceModel = FindStringByKeys(root, DeviceModelKeys),
                IosVersion = FindStringByKeys(root, IosVersionKeys),
                PanicString = FindStringByKeys(root, PanicStringKeys),
                ExceptionType = FindStringByKeys(root, ExceptionTypeKeys) ?? FindNested(root, "exception", "type"),
                TerminationReason = FindStringByKeys(root, TerminationReasonKeys) ?? FindNested(root, "termination", "reason"),
                RelatedProcess = FindStringByKeys(root, RelatedProcessKeys),
                OccurredAt = FindDate(root),
            };
        }

        /// <summary>
        /// Tìm object con theo tên "cha" key (ví dụ "exception" → "type") — Apple crash report JSON
        /// lồng exceptionType/terminationReason dưới exception/termination thay vì top-level.
        /// </summary>
        private static string FindNested(JObject root, string parentKey, string childKey)
        {
            var parent = FindTokenByKey(root, parentKey) as JObject;
            return parent == null ? null : FindStringByKeys(parent, new[] { childKey });
        }

        /// <summary>
        /// BFS tìm key (so khớp không phân biệt hoa thường, bỏ "_" và "-" trước khi so sánh) đầu tiên
        /// khớp một trong các tên ứng viên. Trả về chuỗi đại diện của giá trị nếu là scalar, bỏ qua
        /// object/array.
        /// </summary>
        private static string FindStringByKeys(JObject root, string[] candidateKeys)
        {
            // Candidate order is priority order: an earlier key wins even if a later one sits
            // higher in the tree.
            foreach (var candidate in candidateKeys)
            {
                var normalizedTarget = Normalize(candidate);
                // The search stops at the first key of that name in breadth-first order; if it
                // holds an object or array, no deeper match of the same name is tried.
                var token = FindTokenByKey(root, normalizedTarget);
                if (token == null || token.Type == JTokenType.Object || token.Type == JTokenType.Array)
                {
                    continue;
                }

                var value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        private static DateTime? FindDate(JObject root)
        {
            var raw = FindStringByKeys(root, DateKeys);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Falls back to a number of Unix seconds; fractional seconds are truncated by the cast
            // to long, and a number outside the supported seconds range leaves the date empty.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }

            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var unix)
                && unix >= DateTimeOffset.MinValue.ToUnixTimeSeconds() && unix <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            {
                return DateTimeOffset.FromUnixTimeSeconds((long)unix).LocalDateTime;
            }

            return null;
        }

        private static JToken FindTokenByKey(JObject root, string normalizedTargetKey)
        {
            var queue = new Queue<JToken>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (current is JObject obj)
                {
                    foreach (var property in obj.Properties())
                    {
                        // The parent key is compared unnormalized, so a caller must pass an
                        // already lowercase key with no "_" or "-".
                        if (Normalize(property.Name) == normalizedTargetKey)
                        {
                            return property.Value;
                        }

                        queue.Enqueue(property.Value);
                    }
                }
                else if (current is JArray array)
                {
                    foreach (var item in array)
                    {
                        queue.Enqueue(item);
                    }
                }
            }

            return null;
        }

        private static string Normalize(string key) => key.Replace("_", "").Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// Khớp regex thô trực tiếp trên nội dung theo từng nhóm key — dùng khi nội dung không parse
        /// được thành JSON hợp lệ. So khớp tên key không phân biệt hoa thường.
        /// </summary>
        private static PanicParseResult TryExtractJsonFieldsViaRegex(string content)
        {
            var result = new PanicParseResult
            {
                DeviceModel = RegexExtractJsonString(content, DeviceModelKeys),
                IosVersion = RegexExtractJsonString(content, IosVersionKeys),
                PanicString = RegexExtractJsonString(content, PanicStringKeys),
                ExceptionType = RegexExtractJsonString(content, ExceptionTypeKeys),
                TerminationReason = RegexExtractJsonString(content, TerminationReasonKeys),
                RelatedProcess = RegexExtractJsonString(content, RelatedProcessKeys),
            };

            var dateString = RegexExtractJsonString(content, DateKeys);
            if (!string.IsNullOrWhiteSpace(dateString) &&
                DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            {
                result.OccurredAt = parsedDate;
            }

            return IsEmpty(result) ? null : result;
        }

        private static string RegexExtractJsonString(string content, string[] candidateKeys)
        {
            // Keys are escaped so any regex metacharacters in them match literally.
            var escapedKeys = string.Join("|", candidateKeys.Select(Regex.Escape));

            // Ưu tiên chuỗi JSON có dấu đóng (chấp nhận escape \"). Nếu không khớp, fallback lấy
            // toàn bộ phần còn lại sau dấu mở chuỗi (chuỗi bị cắt, không có dấu đóng).
            string quotedPattern = $@"""(?:{escapedKeys})""\s*:?\s*""((?:\\.|[^""\\])*)""";
            var quotedMatch = Regex.Match(content, quotedPattern, RegexOptions.IgnoreCase);
            if (quotedMatch.Success)
            {
                // Bọc giá trị lại thành JSON rồi parse qua JToken để bỏ 1 lớp escape nếu có
                try
                {
                    // The captured text is still JSON-escaped; wrapping it and parsing turns
                    // sequences like \n or \" into real characters. If that fails, the raw escaped
                    // text is returned.
                    var rehydrated = JsonConvert.DeserializeObject<JToken>($@"{{""v"":""{quotedMatch.Groups[1].Value}""}}", KeepDatesAsText) as JObject;
                    return rehydrated?["v"]?.ToString();
                }
                catch
                {
                    return quotedMatch.Groups[1].Value;
                }
            }

            // The fallback has no end anchor, so it captures everything to the end of the content,
            // which can span many lines.
            var unterminatedMatch = Regex.Match(content, @"""(?:" + escapedKeys + @")""\s*:?\s*""(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return unterminatedMatch.Success ? unterminatedMatch.Groups[1].Value.Trim() : null;
        }

        private static PanicParseResult ParseAsPlainText(string content)
        {
            var lines = content.Replace("\r\n", "\n").Split('\n');
            var fields = new Dictionary<string, string>();
            // A label is 2 to 41 characters starting with a letter; the lazy quantifier stops the
            // label at the first colon, so "Date/Time: 12:30" gives the label "Date/Time".
            var labelRegex = new Regex(@"^\s*([A-Za-z][A-Za-z0-9 _/]{1,40}?)\s*:\s*(.*)$");

            for (int i = 0; i < lines.Length; i++)
            {
                var match = labelRegex.Match(lines[i]);
                if (!match.Success)
                {
                    continue;
                }

                var normalizedLabel = Normalize(match.Groups[1].Value.Replace(" ", "").Replace("/", ""));
                // Spaces and "/" are removed before mapping, so "Hardware Model" matches
                // "hardwaremodel" and "Date/Time" matches "datetime".
                var canonicalKey = TextLabelMap.FirstOrDefault(kvp => kvp.Value.Contains(normalizedLabel)).Key;
                if (canonicalKey == null)
                {
                    continue;
                }

                var inlineValue = match.Groups[2].Value.Trim();
                // An empty panic string label joins up to 5 following lines with " | ", stopping
                // at a blank line or another label.
                if (string.IsNullOrEmpty(inlineValue) && canonicalKey == "panicstring")
                {
                    var collected = new List<string>();
                    for (int j = i + 1; j < lines.Length && collected.Count < 5; j++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[j]) || labelRegex.IsMatch(lines[j]))
                        {
                            break;
                        }

                        collected.Add(lines[j].Trim());
                    }

                    inlineValue = string.Join(" | ", collected);
                }

                if (!string.IsNullOrEmpty(inlineValue))
                {
                    // The last occurrence of a label overwrites earlier ones.
                    fields[canonicalKey] = inlineValue;
                }
            }

            fields.TryGetValue("occurredat", out var dateString);
            DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate);

            return new PanicParseResult
            {
                DeviceModel = fields.GetValueOrDefault("devicemodel"),
                IosVersion = fields.GetValueOrDefault("iosversion"),
                PanicString = fields.GetValueOrDefault("panicstring"),
                ExceptionType = fields.GetValueOrDefault("exceptiontype"),
                TerminationReason = fields.GetValueOrDefault("terminationreason"),
                RelatedProcess = fields.GetValueOrDefault("relatedprocess"),
                OccurredAt = dateString != null && parsedDate != default ? parsedDate : (DateTime?)null,
            };
        }

        /// <summary>
        /// File Apple Crash Report JSON thật thường là NHIỀU object JSON nối tiếp: (1) header nhỏ
        /// chỉ có thời gian; (2) body lớn chứa thông tin máy + panic. JToken.Parse mặc định chỉ đọc
        /// object đầu tiên — nên tách từng object top-level, lấy object cuối làm body.
        /// </summary>
        private static PanicParseResult TryParseJsonRobust(string content)
        {
            var topLevelObjects = ExtractTopLevelJsonObjects(content);
            if (topLevelObjects.Count == 0)
            {
                return null;
            }

            // The last top-level object is used as the body; earlier ones serve only as a source
            // for the date.
            var body = topLevelObjects[topLevelObjects.Count - 1];
            var parsed = ExtractFromJson(body);

            // Body không có thời gian: lấy thời gian đầu tiên tìm được trong các object còn lại
            // (thường là header dạng {"timestamp":"..."}).
            if (!parsed.OccurredAt.HasValue)
            {
                // Compared by reference, so only the body object itself is skipped.
                foreach (var envelope in topLevelObjects.Where(o => o != body))
                {
                    parsed.OccurredAt = FindDate(envelope);
                    if (parsed.OccurredAt.HasValue)
                    {
                        break;
                    }
                }
            }

            return IsEmpty(parsed) ? null : parsed;
        }

        /// <summary>
        /// Tách lần lượt từng object JSON ở cấp cao nhất (đếm cặp '{' '}' ngoài chuỗi, bỏ qua ký tự
        /// escape trong chuỗi) và parse thành JObject; object không parse được bị bỏ qua.
        /// </summary>
        private static List<JObject> ExtractTopLevelJsonObjects(string content)
        {
            var results = new List<JObject>();
            int depth = 0;
            int objectStart = -1;
            bool inString = false;
            bool escaped = false;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                // Braces inside strings are skipped, so a "{" inside a panic string cannot change
                // the depth.
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{')
                {
                    if (depth == 0)
                    {
                        objectStart = i;
                    }

                    depth++;
                }
                else if (c == '}' && depth > 0)
                {
                    depth--;
                    if (depth == 0 && objectStart >= 0)
                    {
                        var raw = content.Substring(objectStart, i - objectStart + 1);
                        try
                        {
                            if (JsonConvert.DeserializeObject<JToken>(raw, KeepDatesAsText) is JObject parsed)
                            {
                                results.Add(parsed);
                            }
                        }
                        catch
                        {
                            // bỏ qua object không parse được
                        }
                        // Reset after every closed object, whether or not it parsed, so the next
                        // "{" at depth 0 starts a new object.
                        objectStart = -1;
                    }
                }
            }

            return results;
        }
    }
}
