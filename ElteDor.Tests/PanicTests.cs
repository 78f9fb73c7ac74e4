/*
 * Checks panic diagnosis. Rules are matched against a parsed panic log by keyword, field and
 * device model pattern. The log parser reads the device model and time from a JSON log, a two-part
 * .ips log and a plain text log. Logs without panic details are refused.
 */
using System;
using System.Globalization;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class PanicTests
    {
        [Fact]
        public void PanicLogMatchesRulesForItsFieldAndDeviceModel()
        {
            using var db = new TestDatabase();
            var service = new PanicDiagnosisService(new PanicRuleRepository(db.Factory));
            // Only this rule should match. Its keyword is trimmed and compared without regard to
            // case, it searches the panic string, and its pattern lists iPhone12, which covers the
            // log's model iPhone12,1.
            service.CreateRule("manager", new PanicRule { Keyword = " PRS0 ", MatchField = "panic_string", HardwareCause = "Cảm biến áp suất", Confidence = "high", DeviceModelPattern = "iPhone11|iPhone12" });
            // Same keyword, but it searches only the process field, which this log doesn't have.
            service.CreateRule("manager", new PanicRule { Keyword = "prs0", MatchField = "process", HardwareCause = "Sai trường", Confidence = "high" });
            // Searches any field but needs an iPhone14 model, so it fails on the device.
            service.CreateRule("manager", new PanicRule { Keyword = "prs0", MatchField = "any", HardwareCause = "Sai đời máy", Confidence = "low", DeviceModelPattern = "iPhone14" });
            Assert.Throws<ArgumentException>(() => service.CreateRule("manager", new PanicRule { Keyword = " ", HardwareCause = "X" }));

            // An .ips file: a small header object, then the body with the device and panic.
            string log = "{\"timestamp\":\"2024-03-10 10:00:00\"}\n" +
                         "{\"product\":\"iPhone12,1\",\"panicString\":\"panic(cpu 0): SMC PANIC - missing sensor(s): prs0 \"}";
            var result = service.Analyze("manager", log, " Máy khách A ");

            Assert.Equal("iPhone12,1", result.Parsed.DeviceModel);
            Assert.Equal(new DateTime(2024, 3, 10, 10, 0, 0), result.Parsed.OccurredAt);
            Assert.Equal("Máy khách A", result.DeviceLabel);
            var match = Assert.Single(result.Matches);
            Assert.Equal("Cảm biến áp suất", match.Rule.HardwareCause);
            Assert.Contains("prs0", match.MatchedText);
        }

        [Fact]
        public void DatesAreReadFromEveryLogFormOrLeftEmpty()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // A day-first culture must not swap the day and month of an ISO date.
                CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
                Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30), PanicLogParser.Parse("{\"product\":\"iPhone12,1\",\"date\":\"2024-03-05T10:20:30\"}").OccurredAt);
            }
            finally
            {
                // Restoring the culture keeps the change from leaking into other tests on the same
                // thread.
                CultureInfo.CurrentCulture = culture;
            }

            // Milliseconds since the epoch are beyond the seconds range: the date stays empty.
            Assert.Null(PanicLogParser.Parse("{\"product\":\"iPhone12,1\",\"timestamp\":1710064800000}").OccurredAt);
            // The plain text form takes its date from the Date/Time line.
            Assert.Equal(new DateTime(2024, 3, 10, 10, 0, 0), PanicLogParser.Parse("Date/Time: 2024-03-10 10:00:00\nHardware Model: iPhone12,1").OccurredAt);
        }

        [Fact]
        public void LogWithoutPanicFieldsIsRefused()
        {
            // This text has a date and an OS version but no model line or panic string, so parsing
            // throws.
            Assert.Throws<PanicLogParseException>(() => PanicLogParser.Parse("Date/Time: 2024-03-10 10:00:00\nOS Version: iPhone OS 17.2\nGhi chú máy khách"));
        }
    }
}
