/*
 * Backs the settings screen by loading store details, warranty policy text, the invoice-printing
 * flag, the user list and the licence state in the constructor, then writing edits back on
 * command. Save, user-management and wipe calls pass the role captured from the current user at
 * construction, while the reads go out without it. Each confirmation message is set only after its
 * save call returns, so a thrown exception leaves the earlier message in place. Wiping all data is
 * gated by a typed confirmation phrase and ends by shutting the application down.
 */
using System.Collections.ObjectModel;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.License;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class SettingsViewModel : ObservableObject
    {
        private readonly SettingsService _settingsService;
        private readonly UserManagementService _userManagementService;
        private readonly LicenseService _licenseService;
        private readonly DataWipeService _dataWipeService;
        /// <summary>
        /// Read from the current user once, so a later change to that User object's role does not
        /// reach the service calls.
        /// </summary>
        private readonly string _role;

        private string _storeName;
        private string _storeAddress;
        private string _storePhone;
        private string _storeTaxCode;
        private string _storeWebsite;
        private string _storeInfoMessage;

        private string _warrantyPolicyText;
        private string _warrantyPolicyMessage;

        private bool _printingEnabled;
        private string _printingMessage;

        private string _wipeConfirmationText;

        private string _licenseStatusText;
        private string _licenseKeyMaskedText;
        private string _licenseExpiryText;

        public SettingsViewModel(
            SettingsService settingsService,
            UserManagementService userManagementService,
            LicenseService licenseService,
            DataWipeService dataWipeService,
            User currentUser)
        {
            _settingsService = settingsService;
            _userManagementService = userManagementService;
            _licenseService = licenseService;
            _dataWipeService = dataWipeService;
            _role = currentUser.Role;
            CurrentUser = currentUser;
            // Users must exist before RefreshUsers runs at the end of the constructor, because
            // that method adds into it.
            Users = new ObservableCollection<User>();

            SaveStoreInfoCommand = new RelayCommand(SaveStoreInfo);
            SaveWarrantyPolicyCommand = new RelayCommand(SaveWarrantyPolicy);
            RefreshUsersCommand = new RelayCommand(RefreshUsers);

            // The predicate uses string ==, which is ordinal and case-sensitive, so extra spaces
            // or different casing keep CanExecute false.
            WipeAllDataCommand = new RelayCommand(
                WipeAllData,
                () => WipeConfirmationText == RequiredWipeConfirmationPhrase);

            // Loading goes through the public setters, so each value raises a change notification;
            // no message property is set while loading.
            LoadStoreInfo();
            LoadWarrantyPolicy();
            // The backing field is written directly because the PrintingEnabled setter saves the
            // value and posts a message, which would re-save the stored flag on every
            // construction.
            _printingEnabled = settingsService.IsInvoicePrintingEnabled();
            RefreshUsers();
            RefreshLicenseStatus();
        }

        public User CurrentUser { get; }

        public string StoreName
        {
            get => _storeName;
            set => SetProperty(ref _storeName, value);
        }

        public string StoreAddress
        {
            get => _storeAddress;
            set => SetProperty(ref _storeAddress, value);
        }

        public string StorePhone
        {
            get => _storePhone;
            set => SetProperty(ref _storePhone, value);
        }

        public string StoreTaxCode
        {
            get => _storeTaxCode;
            set => SetProperty(ref _storeTaxCode, value);
        }

        public string StoreWebsite
        {
            get => _storeWebsite;
            set => SetProperty(ref _storeWebsite, value);
        }

        public string? StoreInfoMessage
        {
            get => _storeInfoMessage;
            set => SetProperty(ref _storeInfoMessage, value);
        }

        public RelayCommand SaveStoreInfoCommand { get; }

        private void LoadStoreInfo()
        {
            var info = _settingsService.GetStoreInfo();

            StoreName = info.Name;
            StoreAddress = info.Address;
            StorePhone = info.Phone;
            StoreTaxCode = info.TaxCode;
            StoreWebsite = info.Website;
        }

        /// <summary>
        /// Builds a new InvoiceStoreInfo from the current property values, not from what
        /// LoadStoreInfo read, so unsaved edits in the view are what gets stored.
        /// </summary>
        private void SaveStoreInfo()
        {
            _settingsService.SetStoreInfo(_role, new InvoiceStoreInfo
            {
                Name = StoreName,
                Address = StoreAddress,
                Phone = StorePhone,
                TaxCode = StoreTaxCode,
                Website = StoreWebsite
            });

            StoreInfoMessage = "Đã lưu thông tin cửa hàng.";
        }

        public string? WarrantyPolicyText
        {
            get => _warrantyPolicyText;
            set => SetProperty(ref _warrantyPolicyText, value);
        }

        public string? WarrantyPolicyMessage
        {
            get => _warrantyPolicyMessage;
            set => SetProperty(ref _warrantyPolicyMessage, value);
        }

        public RelayCommand SaveWarrantyPolicyCommand { get; }

        private void LoadWarrantyPolicy()
        {
            WarrantyPolicyText = _settingsService.GetWarrantyPolicyText();
        }

        private void SaveWarrantyPolicy()
        {
            _settingsService.SetWarrantyPolicyText(_role, WarrantyPolicyText);
            WarrantyPolicyMessage = "Đã lưu chính sách bảo hành.";
        }

        public bool PrintingEnabled
        {
            get => _printingEnabled;
            set
            {
                // SetProperty doubles as a change check, so assigning the same value again saves
                // nothing and leaves the message alone. A real change is saved immediately, with
                // no separate save command, and the message describes the effect of the new state.
                if (SetProperty(ref _printingEnabled, value))
                {
                    _settingsService.SetInvoicePrintingEnabled(_role, value);
                    PrintingMessage = value
                        ? "Đã bật in hóa đơn."
                        : "Đã tắt in hóa đơn — sau khi bán hàng sẽ không hỏi in nữa, nút in ở màn Đơn bán hàng cũng được ẩn.";
                }
            }
        }

        public string? PrintingMessage
        {
            get => _printingMessage;
            set => SetProperty(ref _printingMessage, value);
        }

        public ObservableCollection<User> Users { get; }

        public RelayCommand RefreshUsersCommand { get; }

        /// <summary>
        /// Clears and refills the same collection rather than replacing it, so a view bound to
        /// Users keeps its binding.
        /// </summary>
        private void RefreshUsers()
        {
            Users.Clear();
            foreach (var user in _userManagementService.ListUsers(_role))
            {
                Users.Add(user);
            }
        }

        /// <summary>
        /// CreateEmployee, UpdateUser and ResetPassword only forward to the service with the role.
        /// None of them refreshes Users, so a caller runs RefreshUsers afterwards to show the
        /// change, and service exceptions reach that caller.
        /// </summary>
        public void CreateEmployee(string username, string password, string? displayName, string employeeRole)
        {
            _userManagementService.CreateEmployee(_role, username, password, displayName, employeeRole);
        }

        public void UpdateUser(long userId, string? displayName, string newRole, bool isActive)
        {
            _userManagementService.UpdateUser(_role, userId, displayName, newRole, isActive);
        }

        public void ResetPassword(long userId, string newPassword)
        {
            _userManagementService.ResetPassword(_role, userId, newPassword);
        }

        public string? LicenseStatusText
        {
            get => _licenseStatusText;
            set => SetProperty(ref _licenseStatusText, value);
        }

        public string? LicenseKeyMaskedText
        {
            get => _licenseKeyMaskedText;
            set => SetProperty(ref _licenseKeyMaskedText, value);
        }

        public string? LicenseExpiryText
        {
            get => _licenseExpiryText;
            set => SetProperty(ref _licenseExpiryText, value);
        }

        public void RefreshLicense()
        {
            RefreshLicenseStatus();
        }

        /// <summary>
        /// A null licence gives the not-activated label and blanks the key and expiry texts.
        /// Otherwise the expiry text joins the plan label and ExpiresAt. For example, DurationType
        /// "1y" gives the one-year plan label, then the dash separator, then the expiry value.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            var license = _licenseService.GetCurrentLicense();

            if (license == null)
            {
                LicenseStatusText = "Chưa kích hoạt";
                LicenseKeyMaskedText = "";
                LicenseExpiryText = "";
                return;
            }

            LicenseStatusText = LicenseStatusLabel(license.Status, _licenseService.IsActivated());
            LicenseKeyMaskedText = license.KeyMasked;
            LicenseExpiryText = DurationTypeLabel(license.DurationType) + " — hết hạn " + license.ExpiresAt;
        }

        private static string LicenseStatusLabel(string? status, bool isActivated)
        {
            // Known status strings map to fixed labels. "active" splits on isActivated, so an
            // active licence that IsActivated rejects shows the not-recently-revalidated variant.
            // Any other status is shown raw, and null falls back to the unknown label.
            return status switch
            {
                "blocked" => "Đã bị khóa",
                "revoked" => "Đã bị thu hồi",
                "expired" => "Đã hết hạn",
                "invalid" => "Không hợp lệ — cần kích hoạt lại",
                "active" => isActivated ? "Đang hoạt động" : "Đang hoạt động (chưa xác thực lại gần đây)",
                _ => status ?? "Không rõ"
            };
        }

        private static string DurationTypeLabel(string? durationType)
        {
            // An unlisted plan code is shown unchanged, and null becomes an empty string, so the
            // expiry text then starts with the separator.
            return durationType switch
            {
                "trial" => "Dùng thử",
                "1y" => "Gói 1 năm",
                "2y" => "Gói 2 năm",
                "3y" => "Gói 3 năm",
                "4y" => "Gói 4 năm",
                "5y" => "Gói 5 năm",
                "lifetime" => "Trọn đời",
                _ => durationType ?? ""
            };
        }

        // Xóa toàn bộ dữ liệu (yêu cầu gõ đúng cụm từ xác nhận).
        public string RequiredWipeConfirmationPhrase => DataWipeService.RequiredConfirmationPhrase;

        public string? WipeConfirmationText
        {
            get => _wipeConfirmationText;
            set => SetProperty(ref _wipeConfirmationText, value);
        }

        public RelayCommand WipeAllDataCommand { get; }

        /// <summary>
        /// The wipe runs first, so if it throws, no notice appears and the app keeps running.
        /// MessageBox.Show blocks until the user dismisses it, so the shutdown starts only after
        /// the notice is acknowledged.
        /// </summary>
        private void WipeAllData()
        {
            _dataWipeService.WipeAllData(_role, WipeConfirmationText);

            System.Windows.MessageBox.Show(
                "Đã xóa toàn bộ dữ liệu. Ứng dụng sẽ đóng lại — mở lại để thiết lập từ đầu.",
                "Đã xóa toàn bộ dữ liệu",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            System.Windows.Application.Current.Shutdown();
        }
    }
}
