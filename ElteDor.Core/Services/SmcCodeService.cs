using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Looks up which component an SMC sensor error code points to, per device model, and keeps
    /// the code table. Every member that takes a role requires the manager role.
    /// </summary>
    public class SmcCodeService
    {
        /// <summary>
        /// The device models the lookup screen offers. Stored codes may name other models; those
        /// are still found when the lookup is run on every model.
        /// </summary>
        public static IReadOnlyList<string> KnownModels { get; } = new[]
        {
            "iPhone 11", "iPhone 11 Pro", "iPhone 11 Pro Max",
            "iPhone 12 mini", "iPhone 12", "iPhone 12 Pro", "iPhone 12 Pro Max",
            "iPhone 13 mini", "iPhone 13", "iPhone 13 Pro", "iPhone 13 Pro Max",
            "iPhone 14", "iPhone 14 Plus", "iPhone 14 Pro", "iPhone 14 Pro Max",
            "iPhone 15", "iPhone 15 Plus", "iPhone 15 Pro", "iPhone 15 Pro Max",
            "iPhone 16", "iPhone 16 Plus", "iPhone 16 Pro", "iPhone 16 Pro Max",
        };

        private readonly SmcSensorCodeRepository _repository;

        public SmcCodeService(SmcSensorCodeRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Reads the code the user typed. "0x404" and text holding a letter A-F, such as "1A4",
        /// are read as hex; digits only, such as "1028", as decimal.
        /// </summary>
        public static ulong ParseCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new SmcCodeParseException("Vui lòng nhập mã lỗi cần tra.");

            var text = input.Trim();
            if (text.All(char.IsAsciiDigit)
                && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var decimalValue))
                return decimalValue;
            if (TryParseHex(text, out var hexValue))
                return hexValue;

            throw new SmcCodeParseException($"Mã lỗi \"{text}\" không hợp lệ — nhập số thập phân (vd 1028) hoặc hex (vd 0x404).");
        }

        /// <summary>
        /// For example 1028 shows as "0x404".
        /// </summary>
        public static string ToHexDisplay(ulong code)
        {
            return "0x" + code.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the stored codes whose hex value equals the typed code, on the given model, or
        /// on every model when the model is blank. Stored hex text is compared by value, so
        /// "0x0404" and "404" both match 1028.
        /// </summary>
        public List<SmcSensorCode> Lookup(string role, string codeInput, string? model)
        {
            PermissionService.RequireManager(role);
            var code = ParseCode(codeInput);
            return _repository.ListAll()
                .Where(c => string.IsNullOrWhiteSpace(model)
                    || string.Equals(c.DeviceModel?.Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(c => TryParseHex(c.HexCode?.Trim() ?? "", out var stored) && stored == code)
                .ToList();
        }

        public List<SmcSensorCode> ListAll(string role)
        {
            PermissionService.RequireManager(role);
            return _repository.ListAll();
        }

        /// <summary>
        /// Model, hex code and component are required; the text fields are trimmed in place and a
        /// blank note is stored as null.
        /// </summary>
        public long Add(string role, SmcSensorCode code)
        {
            PermissionService.RequireManager(role);
            if (string.IsNullOrWhiteSpace(code.DeviceModel))
                throw new ArgumentException("Vui lòng nhập model máy.");
            if (string.IsNullOrWhiteSpace(code.HexCode))
                throw new ArgumentException("Vui lòng nhập mã hex.");
            if (string.IsNullOrWhiteSpace(code.ComponentName))
                throw new ArgumentException("Vui lòng nhập tên linh kiện.");
            code.DeviceModel = code.DeviceModel.Trim();
            code.HexCode = code.HexCode.Trim();
            code.ComponentName = code.ComponentName.Trim();
            code.Note = string.IsNullOrWhiteSpace(code.Note) ? null : code.Note.Trim();

            var id = _repository.Insert(code);
            ActivityLog.Record("create", "smc_code", $"Thêm mã SMC \"{code.HexCode}\" ({code.DeviceModel})");
            return id;
        }

        public void Delete(string role, long id)
        {
            PermissionService.RequireManager(role);
            // Read before deleting so the log can name the code.
            var code = _repository.GetById(id);
            _repository.Delete(id);
            ActivityLog.Record("delete", "smc_code", $"Xóa mã SMC \"{code?.HexCode}\" ({code?.DeviceModel})");
        }

        /// <summary>
        /// Hex digits with an optional 0x prefix.
        /// </summary>
        private static bool TryParseHex(string text, out ulong value)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            return ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }
    }
}
