/*
 * Reads and writes the store details, the warranty policy text and the invoice printing flag as
 * key/value rows through SettingsRepository, with one key per field. The getters check no role.
 * Every setter calls RequireManager before writing and records an activity log entry afterwards.
 * The printing flag is stored as the text "1" or "0".
 */
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Store information, warranty policy and the invoice printing switch, kept in the settings
    /// table. Reading is open to every role (POS and orders are staff screens); saving is for
    /// managers only.
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// These are the row keys in the settings table; renaming one leaves the value stored under
        /// the old key unread.
        /// </summary>
        private const string StoreNameKey = "store_name";
        private const string StoreAddressKey = "store_address";
        private const string StorePhoneKey = "store_phone";
        private const string StoreTaxCodeKey = "store_tax_code";
        private const string StoreWebsiteKey = "store_website";
        private const string WarrantyPolicyKey = "warranty_policy_text";
        private const string InvoicePrintingKey = "invoice_printing_enabled";

        private readonly SettingsRepository _repository;

        public SettingsService(SettingsRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Each field is a separate repository read, so every call makes five lookups.
        /// </summary>
        public InvoiceStoreInfo GetStoreInfo()
        {
            return new InvoiceStoreInfo
            {
                Name = _repository.GetValue(StoreNameKey),
                Address = _repository.GetValue(StoreAddressKey),
                Phone = _repository.GetValue(StorePhoneKey),
                TaxCode = _repository.GetValue(StoreTaxCodeKey),
                Website = _repository.GetValue(StoreWebsiteKey),
            };
        }

        public void SetStoreInfo(string role, InvoiceStoreInfo info)
        {
            // The role check comes before any write, so a refused caller changes nothing.
            PermissionService.RequireManager(role);
            _repository.SetValue(StoreNameKey, info.Name);
            _repository.SetValue(StoreAddressKey, info.Address);
            _repository.SetValue(StorePhoneKey, info.Phone);
            _repository.SetValue(StoreTaxCodeKey, info.TaxCode);
            _repository.SetValue(StoreWebsiteKey, info.Website);
            // The log entry names the store by the new name being saved.
            ActivityLog.Record("update", "settings", $"Cập nhật thông tin cửa hàng \"{info.Name}\"");
        }

        public string GetWarrantyPolicyText()
        {
            return _repository.GetValue(WarrantyPolicyKey);
        }

        public void SetWarrantyPolicyText(string role, string text)
        {
            PermissionService.RequireManager(role);
            _repository.SetValue(WarrantyPolicyKey, text);
            ActivityLog.Record("update", "settings", "Cập nhật chính sách bảo hành");
        }

        /// <summary>
        /// On until a manager turns it off.
        /// </summary>
        public bool IsInvoicePrintingEnabled()
        {
            // Only the exact text "0" turns printing off; null, "1" or any other text reads as
            // enabled.
            return _repository.GetValue(InvoicePrintingKey) != "0";
        }

        public void SetInvoicePrintingEnabled(string role, bool enabled)
        {
            PermissionService.RequireManager(role);
            // The flag is written as "1" or "0" text, which matches the single "0" check in
            // IsInvoicePrintingEnabled.
            _repository.SetValue(InvoicePrintingKey, enabled ? "1" : "0");
            ActivityLog.Record("update", "settings", enabled ? "Bật in hóa đơn" : "Tắt in hóa đơn");
        }
    }
}
